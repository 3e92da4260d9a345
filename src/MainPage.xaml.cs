using Buzzer.Model;
using Buzzer.Service;
using Buzzer.ViewModels;
using Buzzer.Views;

namespace Buzzer;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
        BindingContext = new MainViewModel();
    }

    public Task SetBuzzerState(bool isEnabled)
    {
        btnBuzzer.IsEnabled = isEnabled;
        return Task.CompletedTask;
    }

    /// <summary>
    /// async void event handler: nothing awaits it, so failures must be caught here.
    /// </summary>
    private async void btnBuzzer_Clicked(object sender, EventArgs e)
    {
        var viewModel = (MainViewModel)BindingContext;
        // One reading serves both the label and the posted record, so they agree.
        DateTime pressTime = DateTime.Now;
        lblTime.Text = pressTime.ToString("HH:mm:ss.fff");
        viewModel.ShouldVisibleTime = true;
        // Normal mode only shows the time and posts nothing.
        if (!viewModel.IsAdvancedMode)
        {
            return;
        }

        try
        {
            // Locked until the host resets the room.
            await SetBuzzerState(false);
            QuizData quizData = QuizServiceProvider.Instance;
            // Each press is added as a new entry under QuizCode/GameKey, so presses never
            // overwrite each other.
            await QuizServiceProvider.firebaseClient.Child(quizData.QuizCode).Child(QuizServiceProvider.GameKey)
                .PostAsync(new UserDetails { UserName = quizData.CurrentUserName, BuzzerTime = pressTime.ToString(QuizServiceProvider.DateFormat) });
        }
        catch (Exception ex)
        {
            // Unlocked again so a failed press can be retried.
            await SetBuzzerState(true);
            // This page's Content may be shown inside another page, so the alert goes through the Shell.
            if (ex.InnerException?.Message?.Trim().Replace(" ", "").ToUpperInvariant().Contains("CONNECTIONFAILURE") == true)
            {
                await Shell.Current.DisplayAlert("Error", "Unable to connect. Please check your internet connection and try again.", "OK");
            }
            else
            {
                await Shell.Current.DisplayAlert("Error", "There is a problem in pressing the buzzer.", "OK");
            }
        }
    }

    private async void btnAdvancedMode_Clicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new AdvancedModeOptions((MainViewModel)BindingContext));
    }
}
