/*
 * Shows the host a live, ordered list of players who pressed the buzzer, fed by a Firebase
 * Realtime Database stream, and lets the host reset the round or close the room. On load the page
 * subscribes to the game node under the quiz code. Each inserted or updated record is added on the
 * main thread, the list is re-sorted and renumbered, and the waiting indicator is hidden. Reset
 * deletes the game node, clears the list and posts a reset status. Closing posts a stopped status,
 * deletes the whole quiz node and opens a new MainPage.
 */
using Buzzer.Model;
using static Microsoft.Maui.ApplicationModel.Permissions;
using System.Collections.ObjectModel;
using Buzzer.Service;

namespace Buzzer.Views;

public partial class QuizPage : ContentPage
{
    Buzzer.ViewModels.MainViewModel viewModel;
    public Buzzer.ViewModels.MainViewModel ViewModel
    {
        get => viewModel;
        set => viewModel = value;
    }
    bool showLoadingIndicator;
    IDisposable subscription;

    public QuizPage(Buzzer.ViewModels.MainViewModel vm)
    {
        InitializeComponent();

        // BindingContext and ViewModel are one instance, so the list changes made in the stream
        // handler are what the bound UI reads.
        BindingContext = this.ViewModel = vm;

        Loaded += QuizPage_Loaded;
    }

    public bool ShowLoadingIndicator
    {
        get { return showLoadingIndicator; }
        // The spinner and waiting layout switch together and the scoreboard switches the opposite
        // way, so only one of the two layouts shows at a time.
        set
        {
            showLoadingIndicator = value;
            loadingIndicator.IsRunning = value;
            layoutWaitingIndicator.IsVisible = value;
            layoutScoreBoard.IsVisible = !value;
        }

    }
    private void QuizPage_Loaded(object sender, EventArgs e)
    {
        ShowLoadingIndicator = true;
        // Each event is moved to the main thread before it touches the view model or layout; the
        // handle is kept so OnDisappearing can stop the stream.
        subscription = QuizServiceProvider.firebaseClient.Child(QuizServiceProvider.Instance.QuizCode).Child(QuizServiceProvider.GameKey).AsObservable<UserDetails>().Subscribe((d) => MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                // Deletions and null payloads are skipped, so entries removed on the server stay
                // listed until a reset clears them here.
                if (d.EventType == Firebase.Database.Streaming.FirebaseEventType.InsertOrUpdate)
                {
                    if (d.Object != null)
                    {
                        ViewModel.BuzzerPressers.Add(new Model.UserDetails() { UserName = d.Object.UserName, BuzzerTime = d.Object.BuzzerTime });
                        // A new collection replaces the old one, so the bound list is swapped
                        // rather than reordered in place; a press that arrives later but has an
                        // earlier BuzzerDateTime moves ahead.
                        ViewModel.BuzzerPressers = new ObservableCollection<UserDetails>(ViewModel.BuzzerPressers.OrderBy(u => u.BuzzerDateTime));

                        foreach (var item in ViewModel.BuzzerPressers)
                        {
                            // Positions are 1-based, so three entries get "1", "2" and "3".
                            item.ItemIndex = (ViewModel.BuzzerPressers.IndexOf(item) + 1).ToString();
                        }

                        ShowLoadingIndicator = false;
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Alert", ex.Message, "OK");
            }

        }));
    }

    private async void btnReset_Clicked(object sender, EventArgs e)
    {
        try
        {
            // The remote node is deleted before the local list is cleared, so a failed delete
            // leaves the list as it was.
            await QuizServiceProvider.firebaseClient.Child(QuizServiceProvider.Instance.QuizCode).Child(QuizServiceProvider.GameKey).DeleteAsync();
            ViewModel.BuzzerPressers.Clear();

            QuizStatus quizStatus = new QuizStatus();
            quizStatus.Status = QuizServiceProvider.Resetted;
            await QuizServiceProvider.firebaseClient.Child(QuizServiceProvider.Instance.QuizCode).Child(QuizServiceProvider.statusKey).PostAsync(quizStatus, true);

            this.ShowLoadingIndicator = true;
        }
        catch (Exception ex)
        {
            // The inner message is matched with spaces removed and upper-cased, so "Connection
            // Failure" counts as a connection error.
            if (ex.InnerException?.Message?.Trim().Replace(" ", "").ToUpperInvariant().Contains("CONNECTIONFAILURE") == true)
            {
                await DisplayAlert("Error", "Unable to connect. Please check your internet connection and try again.", "OK");
            }
            else
            {
                await DisplayAlert("Error", "There is a problem in resetting the keys.", "OK");
            }
        }
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();

        if (subscription != null)
        {
            subscription.Dispose();
        }
    }

    protected override bool OnBackButtonPressed() // override the OnBackButtonPressed() function
    {
        // The close-room button is the page's own way out.
        return true; // setting this to true will disable the back button
    }

    async Task CloseQuizRoom()
    {
        try
        {
            // This reuses the spinner with a new label but leaves the waiting layout's visibility
            // alone.
            layoutScoreBoard.Opacity = 0.3;
            layoutBuzzerDisable.Opacity = 0;

            loadingIndicator.IsRunning = true;
            loadingLabel.Text = "Closing buzzer room";

            
            QuizStatus quizStatus = new QuizStatus();
            quizStatus.Status = QuizServiceProvider.Stopped;
            // The status is posted before the quiz node is deleted; deleting first and then
            // posting under the quiz code would create the node again.
            await QuizServiceProvider.firebaseClient.Child(QuizServiceProvider.Instance.QuizCode).Child(QuizServiceProvider.statusKey).PostAsync(quizStatus, true);
            await QuizServiceProvider.firebaseClient.Child(QuizServiceProvider.Instance.QuizCode).DeleteAsync();

            MainPage mainPage = new MainPage();
            // PushAsync leaves this page on the stack below the new MainPage.
            await this.Navigation.PushAsync(mainPage);
        }
        catch (Exception ex)
        {
            if (ex.InnerException?.Message?.Trim().Replace(" ", "").ToUpperInvariant().Contains("CONNECTIONFAILURE") == true)
            {
                await DisplayAlert("Error", "Unable to connect. Please check your internet connection and try again.", "OK");
            }
            else
            {
                await DisplayAlert("Error", "There is a problem in existing the buzzer room.", "OK");
            }
        }
    }

    private async void btnCloseQuizRoom_Clicked(object sender, EventArgs e)
    {
        await CloseQuizRoom();
    }
}
