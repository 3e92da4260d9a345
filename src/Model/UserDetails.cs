using System.Globalization;
using Buzzer.Service;

namespace Buzzer.Model
{
    public class UserDetails
    {
        public string UserName { get; set; }
        public string BuzzerTime { get; set; }
        public string ItemIndex { get; set; }

        /// <summary>
        /// The press time read from BuzzerTime, which is written in QuizServiceProvider.DateFormat.
        /// </summary>
        public DateTime BuzzerDateTime => DateTime.ParseExact(BuzzerTime, QuizServiceProvider.DateFormat, CultureInfo.InvariantCulture);
    }
}
