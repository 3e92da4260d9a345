namespace Buzzer.Model
{
    public class MusicItem
    {
        public string Name { get; set; }
    }
}
