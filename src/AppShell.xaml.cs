namespace Buzzer;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
