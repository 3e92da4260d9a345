/*
 * Lets a participant join a quiz room. When the join button is clicked, it checks the name and
 * code from the MainViewModel, confirms the room exists in Firebase and posts a participant
 * record. It then listens to the room's status node and opens QuizPlay once the status matches
 * QuizStarted. The listener is disposed when the page disappears, and failures are shown as
 * alerts.
 */
using Buzzer.Model;
using Buzzer.Service;
using Buzzer.ViewModels;
using Firebase.Database.Query;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Reactive.Linq;

namespace Buzzer.Views.ParticipantsView;

public partial class JoiningPage : ContentPage
{
    private QuizData quizData;
    IDisposable? subscription;
    public JoiningPage( MainViewModel vm)
    {
        InitializeComponent();
        
        BindingContext = vm;
        new QuizServiceProvider();
            quizData = QuizServiceProvider.Instance;
        
        
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops the status listener so it cannot push QuizPlay after the page is gone; the null
        // check covers leaving before a successful join.
        subscription?.Dispose();
    }
    private async void btnJoinQuiz_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (BindingContext is MainViewModel vm)
            {
                if (!String.IsNullOrEmpty(vm.Name) && !String.IsNullOrEmpty(vm.QuizCode))
                {
                    loadingIndicator.IsRunning = true;
                    loadingLabel.Text = "Joining into room";
                    // These must be set before the listener below, because the listener reads the
                    // code back through QuizServiceProvider.Instance.
                    quizData.CurrentUserName = vm.Name;
                    quizData.QuizCode = vm.QuizCode;

                    // The existence check comes before PostAsync, so a mistyped code does not get
                    // a participant record written under it.
                    var isValid = await QuizServiceProvider.CheckIfKeyExists(vm.QuizCode);
                    if (isValid)
                    {
                        loadingLabel.Text = "Waiting for host to start";
                        // A fresh QuizData is posted, carrying only the name, rather than the
                        // shared instance.
                        var data = new QuizData()
                        {
                            CurrentUserName = vm.Name
                            
                        };
                        await QuizServiceProvider.firebaseClient.Child(vm.QuizCode).Child(QuizServiceProvider.ParticipantKey).PostAsync(data);

                        subscription = QuizServiceProvider.firebaseClient
                .Child(QuizServiceProvider.Instance.QuizCode).Child(QuizServiceProvider.statusKey)
                .AsObservable<QuizStatus>()
                .Subscribe(d =>
                {
                    // Deletions, null payloads and any status other than QuizStarted are ignored,
                    // so the page keeps waiting.
                    if (d.EventType == Firebase.Database.Streaming.FirebaseEventType.InsertOrUpdate && d.Object != null && d.Object.Status.Equals(QuizServiceProvider.QuizStarted))
                    {
                        // Stream callbacks are not guaranteed to run on the UI thread, so the
                        // label update and navigation are marshalled there.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            loadingLabel.Text = "Preparing Buzzer Room";
                            var page = new QuizPlay(vm);
                            await Navigation.PushAsync(page);
                        });
                    }
                });

                    }
                    else
                    {
                        await DisplayAlert("Warning", $"Given room doesn't exist", "OK");
                        loadingIndicator.IsRunning = false;
                    }
                }
                else
                {
                    await DisplayAlert("Warning", $"Enter required details.", "Ok");
                }
            }

        }
        catch (Exception ex)
        {
            loadingIndicator.IsRunning = false;
            // Spaces are removed and the message is upper-cased, so "Connection Failure" becomes
            // "CONNECTIONFAILURE" and matches.
            if (ex.InnerException?.Message?.Trim().Replace(" ", "").ToUpperInvariant().Contains("CONNECTIONFAILURE") == true)
            {
                await DisplayAlert("Error", "Unable to connect. Please check your internet connection and try again.", "OK");
            }
            else
            {
                await DisplayAlert("Error", $"There is a problem in joining the buzzer room.", "OK");
            }
        }
    }
}
