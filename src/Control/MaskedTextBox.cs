namespace Buzzer.Control
{
    /// <summary>
    /// The app's text box: an Entry with Text and Placeholder.
    /// </summary>
    public class MaskedTextBox : Entry
    {
    }
}
