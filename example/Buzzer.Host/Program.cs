// Stand-in for the phone (see Phone.cs): starts the app, then reads commands, one a line:
// tap TEXT, type PLACEHOLDER = TEXT, pick NAME, show, quit.
using Buzzer.Host;

var phone = new Phone(Console.Out);
phone.Start();
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    phone.Command(line.Trim());
}
