namespace Buzzer.Model
{
    public class QuizStatus
    {
        /// <summary>
        /// Each status is posted as a new entry (Started, Reset, Stopped).
        /// </summary>
        public string Status { get; set; }
    }
}
