/*
 * Shows participants joining a quiz and lets the host start it. On load it subscribes to the
 * quiz's participant node in Firebase and appends each non-host user name to the shared view
 * model's Participants list. That subscription is disposed when the page disappears. Starting
 * posts a started status under the quiz code, then opens the quiz page with the same view model.
 */
using Buzzer.Service;
using Firebase.Database.Query;
using System.Reactive.Linq;

namespace Buzzer.Views;

public partial class QuizStartUI : ContentPage
{
    private IDisposable subscription;


    public QuizStartUI(Buzzer.ViewModels.MainViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        Loaded += QuizStartUI_Loaded;
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the hardware back press, so the page stays open.
        return true;
    }

    private void QuizStartUI_Loaded(object? sender, EventArgs e)
    {
        new QuizServiceProvider();
        subscription = QuizServiceProvider.firebaseClient.Child(QuizServiceProvider.Instance.QuizCode)
   .Child(QuizServiceProvider.ParticipantKey)
   .AsObservable<Model.QuizData>()
  .Subscribe(d =>
  {
      // Each insert-or-update event with a non-host user appends a name, and nothing removes one.
      if (d.EventType == Firebase.Database.Streaming.FirebaseEventType.InsertOrUpdate && d.Object != null && d.Object.IsHost != true)
      {
          // Participants feeds the bound UI, so the append is marshalled onto the main thread.
          MainThread.BeginInvokeOnMainThread(() => (BindingContext as Buzzer.ViewModels.MainViewModel).Participants.Add(d.Object.CurrentUserName));
      }
  });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (subscription != null)
        {
            subscription.Dispose();
        }
    }

    private async void btnStartQuiz_Clicked(object sender, EventArgs e)
    {
        try
        {
            busyIndicator.IsRunning = true;
            await QuizServiceProvider.firebaseClient.Child(QuizServiceProvider.Instance.QuizCode).Child(QuizServiceProvider.statusKey).PostAsync(new Model.QuizStatus { Status = QuizServiceProvider.QuizStarted });
            await Navigation.PushAsync(new QuizPage(BindingContext as Buzzer.ViewModels.MainViewModel));
            busyIndicator.IsRunning = false;
        }
        catch(Exception ex) 
        {
            busyIndicator.IsRunning = false;
            // The inner message is normalised first, so "Connection Failure" becomes
            // "CONNECTIONFAILURE" and matches.
            if (ex.InnerException != null && ex.InnerException.Message.Trim().Replace(" ", "").ToUpperInvariant().Contains("CONNECTIONFAILURE"))
            {
                await DisplayAlert("Error", "Unable to connect. Please check your internet connection and try again.", "OK");
            }
            else
            {
                await DisplayAlert("Error", "There is a problem in starting buzzer room.", "OK");
            }
        }

    }

}
