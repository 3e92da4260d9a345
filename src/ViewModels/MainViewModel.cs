/*
 * Holds the state behind the main buzzer screen and announces each change so bound views refresh.
 * Every settable property stores its value and then raises PropertyChanged with its own name,
 * which CallerMemberName supplies. The constructor fills the sound list first and then creates
 * empty participant and presser collections, so none of the three is null after construction.
 * Setting CurrentItem also sets ShouldVisibleTime to false, so choosing an item hides the time
 * until something sets it again.
 */
using Buzzer.Model;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Buzzer.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        #region variables 

        private List<MusicItem> buzzerCollection;
        private MusicItem currentItem;

        private bool isAdvancedMode;
        private bool shouldVisibleTime;

        private string quizCode;
        private string name;

        private ObservableCollection<string> participants;
        private ObservableCollection<UserDetails> buzzerPressers;

        #endregion

        #region Interface

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call skips raising when no handler is attached, and the name
            // comes from the calling setter, so renaming a property changes the name that
            // listeners receive.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Properties

        public List<MusicItem> BuzzerCollection
        {
            get => buzzerCollection; set
            {
                buzzerCollection = value; OnPropertyChanged();
            }
        }

        public MusicItem CurrentItem
        {
            get => currentItem; set
            {
                // Order matters: listeners see the CurrentItem change first and then a separate
                // ShouldVisibleTime notice with false, even when the same item is assigned again.
                currentItem = value; OnPropertyChanged(); ShouldVisibleTime = false;
            }
        }

        public bool IsAdvancedMode { get => isAdvancedMode; set { isAdvancedMode = value; OnPropertyChanged(); } }
        public bool ShouldVisibleTime { get => shouldVisibleTime; set { shouldVisibleTime = value; OnPropertyChanged(); } }
        #endregion

        #region Helper functions
        public void InitializeMusicCollections()
        {
            // Replaces the whole list rather than adding to it, so each call discards earlier
            // items and raises one BuzzerCollection change, since List itself sends no per-item
            // notices.
            BuzzerCollection = new List<MusicItem>
            {
                new MusicItem{Name="Buzzer 1"},
                new MusicItem{Name="Buzzer 2"},
                new MusicItem{Name="Buzzer 3"},
                new MusicItem{Name="Buzzer 4"},
                new MusicItem{Name="Buzzer 5"},
                new MusicItem{Name="Buzzer 6"},
                new MusicItem{Name="Beast roar"},
                new MusicItem{Name="Kitty Meow"},
                new MusicItem{Name="Horse"},
                new MusicItem{Name="Sheep"},
                new MusicItem{Name="Peacock"},
                new MusicItem{Name="Error sound"},
                new MusicItem{Name="Command"},
                new MusicItem{Name="Cry"},
                new MusicItem{Name="Horn"}
                
        };
        }
        #endregion



        public MainViewModel()
        {
            InitializeMusicCollections();
            Participants = new ObservableCollection<string>();
            BuzzerPressers = new ObservableCollection<UserDetails>();
        }

        public string QuizCode { get => quizCode; set { quizCode = value; OnPropertyChanged(); } }
        public string Name { get =>name; set { name = value; OnPropertyChanged(); } }

        public ObservableCollection<string> Participants
        {
            get => participants; set { participants = value; OnPropertyChanged(); }
        }

        public ObservableCollection<UserDetails> BuzzerPressers { get => buzzerPressers; set { buzzerPressers = value; OnPropertyChanged(); } }
    }
}
