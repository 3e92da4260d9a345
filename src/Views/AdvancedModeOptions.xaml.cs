using Buzzer.ViewModels;
using Buzzer.Views.ParticipantsView;

namespace Buzzer.Views;

public partial class AdvancedModeOptions : ContentPage
{
    private readonly MainViewModel mainViewModel;

    /// <summary>
    /// The main page's view model is handed on, so CreateRoom and JoiningPage share it; this page
    /// binds its own.
    /// </summary>
    public AdvancedModeOptions(MainViewModel vm)
    {
        InitializeComponent();
        BindingContext = new AdvancedModeOptionsViewModel();
        mainViewModel = vm;
    }

    private async void btnCreateRoom_Clicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new CreateRoom(mainViewModel));
    }

    private async void btnJoinRoom_Clicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new JoiningPage(mainViewModel));
    }
}
