/*
 * Shows the shared buzzer layout in advanced mode to a participant and reacts to host status
 * changes streamed from a Firebase Realtime Database node. Each time the page appears, it binds
 * the view model, borrows the content of a freshly built MainPage, and subscribes to the status
 * under the current quiz code. A Stopped status alerts the user and pushes a new MainPage. A
 * Resetted status calls SetBuzzerState(true) on the borrowed view. Disappearing disposes the
 * subscription, so each appearance opens a new one.
 */
using Buzzer.Model;
using Buzzer.Service;
using Buzzer.ViewModels;
using Firebase.Database;
using Firebase.Database.Query;
using System.Reactive.Linq;

namespace Buzzer.Views.ParticipantsView;

public partial class QuizPlay : ContentPage
{
	private IDisposable subscription;
	private MainViewModel VM { get; set; }
	public QuizPlay(MainViewModel vm)
	{
		InitializeComponent();
		VM = vm;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadPage(VM);
    }

    public async Task LoadPage(MainViewModel vm)
    {
        loadingIndicator.IsRunning = true; 
        // Yields for 100 ms so the running indicator can be drawn before the setup below runs.
        await Task.Delay(100);
        BindingContext = vm;
        vm.IsAdvancedMode = true;
        vm.InitializeMusicCollections();
        // Falls back to the first buzzer item; if the collection is empty, CurrentItem stays null.
        if (vm.CurrentItem == null)
        {
            vm.CurrentItem = vm.BuzzerCollection.FirstOrDefault();
        }

        MainPage buzzerView = new MainPage
        {
            BindingContext = vm
        };
        // Only the page's content tree is reused and the page is never shown. buzzerView stays
        // captured by the handler below for resets.
        cntBuzzer.Content = buzzerView.Content;
        cntBuzzer.Content.HorizontalOptions = LayoutOptions.StartAndExpand;
        cntBuzzer.Content.VerticalOptions = LayoutOptions.StartAndExpand;
        loadingIndicator.IsRunning = false;

        subscription = QuizServiceProvider.firebaseClient
                .Child(QuizServiceProvider.Instance.QuizCode)
                .Child(QuizServiceProvider.statusKey)
                .AsObservable<QuizStatus>()
                .Subscribe(d =>
                {
                    // Only insert or update events with a payload are examined, so deletions are
                    // ignored.
                    if (d.EventType == Firebase.Database.Streaming.FirebaseEventType.InsertOrUpdate)
                    {
                        if (d.Object != null)
                        {
                            if (d.Object.Status.Equals(QuizServiceProvider.Stopped))
                            {
                                // The callback may run off the UI thread, so the alert and
                                // navigation are marshalled onto it.
                                MainThread.BeginInvokeOnMainThread(async () => {
                                    await DisplayAlert("Alert", "Host has closed the buzzer room. Shifting to Normal mode!", "OK");
                                    loadingIndicator.IsRunning = true;
                                    loadingLabel.Text = "Leaving from buzzer room"; 
                                    MainPage mainPage = new MainPage();
                                    await Navigation.PushAsync(mainPage);
                                });
                            } 
                            if (d.Object.Status.Equals(QuizServiceProvider.Resetted))
                            {
                                MainThread.BeginInvokeOnMainThread(async () => {
                                    await buzzerView.SetBuzzerState(true);
                                });
                            }
                        }
                    }
                });
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // This stays null if the page disappears before LoadPage reaches the subscribe step.
        if (subscription != null)
        {
            subscription.Dispose();
        }
    }

    private async void btnLeaveRoom_Clicked(object sender, EventArgs e)
    {
        grdBuzzer.Opacity = 0.3;
        loadingLabel.Text = "Leaving from room";
        loadingIndicator.IsRunning = true;
        await Task.Delay(100);
        MainPage mainPage = new MainPage();
        await Navigation.PushAsync(mainPage);
    }
}
