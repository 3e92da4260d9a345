namespace Buzzer.Model
{
    public class ProcessResult
    {
        public bool Result { get; set; }
        public string Message { get; set; }
    }
}
