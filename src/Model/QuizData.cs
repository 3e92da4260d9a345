namespace Buzzer.Model
{
    /// <summary>
    /// Shared through QuizServiceProvider.Instance; tests set QuizCode on it directly.
    /// </summary>
    public class QuizData
    {
        public string CurrentUserName { get; set; }
        public string QuizCode { get; set; }
        public bool IsHost { get; set; }
        public string CreatedTime { get; set; }
        public string TimeZone { get; set; }
    }
}
