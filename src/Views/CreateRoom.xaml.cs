/*
 * Host-side room setup page: when the page loads it puts a random code on the view model. The
 * create button fills the shared quiz state from the view model, marks the user as host, and
 * starts the remote room creation. It opens the quiz start page on success or shows an alert on
 * failure.
 */
using Buzzer.Model;
using Buzzer.Service;
using Buzzer.ViewModels;

namespace Buzzer.Views;

public partial class CreateRoom : ContentPage
{
	public CreateRoom(MainViewModel vm)
	{
		InitializeComponent();
		BindingContext = vm;
		Loaded += CreateRoom_Loaded;
	}

    private void CreateRoom_Loaded(object? sender, EventArgs e)
    {
		((MainViewModel)BindingContext).QuizCode = GenerateRandomCode();
    }

    string GenerateRandomCode()
    {
        Random random = new();
        int first = random.Next(10, 100);
        int second = random.Next(0, 10);
        char char1 = (char)random.Next(65, 91);
        char char2 = (char)random.Next(65, 91);

        // Next's upper bound is exclusive, so the code is a two-digit number 10–99, "BUZZ", one
        // digit 0–9 and two capital letters A–Z, for example 42BUZZ7QK.
        string code = $"{first}BUZZ{second}{char1}{char2}";
        return code;
    }

    async void CreateRoomClicked(object sender, EventArgs e)
    {
        // Validation
        if (string.IsNullOrEmpty(txtUserName.Text))
        {
            await DisplayAlert("Information Needed", "Enter Buzzer Room Name/Topic", "OK");			
			return;
        }
        QuizServiceProvider instanceFB = new ();
		QuizData quizData = QuizServiceProvider.Instance;

		if (BindingContext is MainViewModel vmMainPage)
		{
			quizData.CurrentUserName = vmMainPage.Name;
			quizData.QuizCode = vmMainPage.QuizCode;
			quizData.IsHost = true;
			quizData.CreatedTime = DateTime.Now.ToString(QuizServiceProvider.LogDateFormat);
			quizData.TimeZone = TimeZoneInfo.Local.DisplayName;
        }

		busyIndicator.IsRunning = true;
		// The indicator spins only while the create call is awaited.
		ProcessResult responseResult = await instanceFB.CreateRoomInFireBase();
		// On failure a generic message is shown when the result carries none.
		if (responseResult.Result)
		{
			await Navigation.PushAsync(new QuizStartUI(BindingContext as MainViewModel));
			busyIndicator.IsRunning = false;
		}
		else
		{
			busyIndicator.IsRunning = false;
			await DisplayAlert("Error", string.IsNullOrEmpty(responseResult.Message) ? "There is an problem in creating quiz room." : responseResult.Message, "OK");
		}
	}

    private async void CopyCode_Clicked(object sender, EventArgs e)
    {
		// Copies whichever code the view model currently holds, which is the one generated on
		// load.
		await Clipboard.SetTextAsync((BindingContext as MainViewModel).QuizCode);
    }
}
