using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Buzzer.Host;
using Buzzer.Model;
using Buzzer.Service;
using Buzzer.ViewModels;
using Buzzer.Views;
using Buzzer.Views.ParticipantsView;
using Firebase.Database;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Buzzer.Tests;

/// <summary>
/// Each test starts the app on a phone stand-in and drives its real pages; the other device's part
/// is written to the database directly.
/// </summary>
public class JobTests : IClassFixture<Database>
{
    /// <summary>
    /// Matches the HH:mm:ss.fff press time MainPage writes to its label.
    /// </summary>
    private static readonly Regex PressTime = new(@"\d\d:\d\d:\d\d\.\d{3}");
    private readonly Database database;
    private readonly FirebaseClient db;
    private readonly StringWriter text = new();
    private readonly TextWriter output;
    private readonly Phone phone;

    public JobTests(Database database)
    {
        this.database = database;
        db = database.Client;
        // Phone writes from the main thread while the test reads. Output locks this writer, which
        // the synchronized wrapper's methods also lock, so a read never overlaps a write.
        output = TextWriter.Synchronized(text);
        phone = new Phone(output);
        // xUnit builds this class anew per test, so each test starts a fresh app on its first
        // page; the Database fixture is shared.
        phone.Start();
    }

    [Fact]
    public void NormalModeBuzzerShowsThePressTimeUntilAnotherSoundIsPicked()
    {
        Do("pick Horse", "tap Buzz");
        Until(() => PressTime.IsMatch(Screen()));
        Do("pick Sheep");
        Assert.DoesNotMatch(PressTime, Screen());
        Assert.Contains("<Buzzer Sound: Sheep>", Screen());
    }

    [Fact]
    public void OptionsScreenOpensCreateRoomAndJoinRoomWithTheMainPageViewModel()
    {
        // Captured before navigating, so the later pages can be checked to hold the same instance.
        object viewModel = phone.CurrentPage.BindingContext;
        Step<AdvancedModeOptions>("tap Advanced Mode");
        Step<CreateRoom>("tap Create Room");
        Assert.Same(viewModel, phone.CurrentPage.BindingContext);
        // Invoke hands back the pop task without waiting on it; the next Step waits for the page
        // instead.
        phone.Invoke(() => phone.CurrentPage.Navigation.PopAsync());
        Step<JoiningPage>("tap Join Room");
        Assert.Same(viewModel, phone.CurrentPage.BindingContext);
    }

    [Fact]
    public async Task CreateRoomRefusesAnEmptyNameCopiesTheCodeAndStoresTheHostRoom()
    {
        OpenCreateRoom();
        string code = Code();
        Assert.Matches("^[0-9]{2}BUZZ[0-9][A-Z]{2}$", code);
        Do("tap Create Room");
        Until(() => Output().Contains("ALERT Information Needed: Enter Buzzer Room Name/Topic"));
        // A refused room must leave nothing in the database.
        Assert.Null(await db.Child(code).OnceSingleAsync<object>());

        Do("tap Copy");
        // Clipboard.Default is this test's Phone, installed by Start.
        Assert.Equal(code, await Clipboard.Default.GetTextAsync());

        Do("type Buzzer Room Name / Topic = Friday Quiz");
        Step<QuizStartUI>("tap Create Room");
        var room = await db.Child(code).OnceSingleAsync<Dictionary<string, QuizData>>();
        QuizData host = Assert.Single(room).Value;
        Assert.True(host.IsHost);
        Assert.Equal("Friday Quiz", host.CurrentUserName);
        Assert.Equal(code, host.QuizCode);
    }

    [Fact]
    public async Task WaitingRoomListsAndCountsJoiningParticipantsButNotTheHost()
    {
        string code = CreateRoomAsHost();
        // Hooked before posting, so every change to the list is checked for the main thread.
        var onMainThread = Changes(((MainViewModel)phone.CurrentPage.BindingContext).Participants);
        await db.Child(code).Child("Participants").PostAsync(new QuizData { CurrentUserName = "Alice" });
        // A host entry in Participants must be neither listed nor counted.
        await db.Child(code).Child("Participants").PostAsync(new QuizData { CurrentUserName = "Friday Quiz", IsHost = true });
        await db.Child(code).Child("Participants").PostAsync(new QuizData { CurrentUserName = "Carol" });
        Until(() => Screen().Contains("- Carol"));
        // The 2 is the count: Alice and Carol, without the host.
        Assert.Contains("\n2\nParticipants\n- Alice\n- Carol\n", Screen());
        Assert.DoesNotContain(false, onMainThread);
    }

    [Fact]
    public async Task StartQuizPostsStartedAndOpensQuizPage()
    {
        string code = CreateRoomAsHost();
        Step<QuizPage>("tap Start Quiz");
        Assert.Equal(["Started"], await Statuses(code));
    }

    [Fact]
    public void ADatabaseThatDoesNotAnswerFailsTheRoomAndLeavesStartQuizUsable()
    {
        CreateRoomAsHost();
        WhileTheDatabaseDoesNotAnswer(() =>
        {
            // An unreachable database comes back as Result false, not as an exception.
            Assert.False(new QuizServiceProvider().CreateRoomInFireBase().GetAwaiter().GetResult().Result);
            Do("tap Start Quiz");
            Until(() => Output().Contains("ALERT Error: There is a problem in starting buzzer room."));
        });
        // The failed start must not leave the busy indicator running or leave the page.
        Assert.DoesNotContain("(busy)", Screen());
        Assert.IsType<QuizStartUI>(phone.CurrentPage);
    }

    [Fact]
    public async Task JoinPostsTheParticipantAndOpensQuizPlayWhenTheHostStarts()
    {
        string code = await JoinRoom();
        Assert.IsType<JoiningPage>(phone.CurrentPage);
        await PostStatus(code, "Started");
        UntilOn<QuizPlay>();
        var participants = await db.Child(code).Child("Participants").OnceSingleAsync<Dictionary<string, QuizData>>();
        Assert.Equal("Alice", Assert.Single(participants).Value.CurrentUserName);
    }

    [Fact]
    public async Task JoinRefusesEmptyFieldsUnknownRoomsAndADatabaseThatDoesNotAnswer()
    {
        OpenJoiningPage();
        Do("type Name / Team = Alice", "tap Join Quiz Room");
        Until(() => Output().Contains("ALERT Warning: Enter required details."));

        string code = NewCode();
        Do($"type Room Code = {code}", "tap Join Quiz Room");
        Until(() => Output().Contains("ALERT Warning: Given room doesn't exist"));
        // The join button must be enabled again after the alert.
        Until(() => !Screen().Contains("disabled"));
        // Checking an unknown room must not create it.
        Assert.Null(await db.Child(code).OnceSingleAsync<object>());

        WhileTheDatabaseDoesNotAnswer(() =>
        {
            Do("tap Join Quiz Room");
            Until(() => Output().Contains("ALERT Error: There is a problem in joining the buzzer room."));
        });
        Until(() => !Screen().Contains("disabled"));
    }

    [Fact]
    public async Task PressPostsThePlayersNameAndTimeAndLocksTheBuzzer()
    {
        string code = await PlayRoom();
        DateTime before = DateTime.Now.AddSeconds(-1);
        Do("tap Buzz");
        Until(() => Screen().Contains("(Buzz) disabled"));
        Until(() => Presses(code).Count == 1);
        UserDetails press = Presses(code)[0];
        Assert.Equal("Alice", press.UserName);
        Assert.InRange(press.BuzzerDateTime, before, DateTime.Now);
    }

    [Fact]
    public async Task ResetUnlocksTheBuzzerAndStoppedSendsThePlayerBackToMainPage()
    {
        string code = await PlayRoom();
        Do("tap Buzz");
        Until(() => Screen().Contains("(Buzz) disabled"));
        await PostStatus(code, "Reset");
        // An enabled button prints with nothing after it, so the newline marks the buzzer
        // unlocked.
        Until(() => Screen().Contains("(Buzz)\n"));

        await PostStatus(code, "Stopped");
        Until(() => Output().Contains("ALERT Alert: Host has closed the buzzer room. Shifting to Normal mode!"));
        UntilOn<MainPage>();
        Assert.Contains("(Advanced Mode)", Screen());
    }

    [Fact]
    public async Task LeaveRoomGoesBackToMainPage()
    {
        await PlayRoom();
        Step<MainPage>("tap Leave Room");
    }

    [Fact]
    public async Task ScoreboardListsPressesEarliestFirstNumberedFromOne()
    {
        string code = HostQuizPage();
        var viewModel = (MainViewModel)phone.CurrentPage.BindingContext;
        var onMainThread = Changes(viewModel.BuzzerPressers);
        viewModel.PropertyChanged += (_, _) => onMainThread.Enqueue(MainThread.IsMainThread);
        // Posted out of time order, so the list must sort by buzzer time rather than arrival.
        await Press(code, "Bob", "20261213100000500");
        await Press(code, "Alice", "20261213100000100");
        await Press(code, "Carol", "20261213100000900");
        Until(() => Screen().Contains("- 1  Alice  10:00:00.100\n- 2  Bob  10:00:00.500\n- 3  Carol  10:00:00.900\n"));
        Assert.DoesNotContain(false, onMainThread);
    }

    [Fact]
    public async Task ResetDeletesThePressesEmptiesTheListAndPostsReset()
    {
        string code = HostQuizPage();
        await Press(code, "Alice", "20261213100000100");
        Until(() => Screen().Contains("- 1  Alice"));
        Do("tap Reset");
        Until(() => Screen().Contains("(busy)"));
        Assert.DoesNotContain("Alice", Screen());
        Assert.Empty(Presses(code));
        Assert.Equal(["Started", "Reset"], await Statuses(code));
    }

    [Fact]
    public async Task CloseRoomPostsStoppedDeletesTheRoomAndGoesBackToMainPage()
    {
        string code = HostQuizPage();
        var statuses = new List<string>();
        // Subscribed before closing so Stopped is seen even though the room is deleted right
        // after; a removed node arrives with a null Object.
        using var listener = db.Child(code).Child("Status").AsObservable<QuizStatus>().Subscribe(e =>
        {
            lock (statuses)
            {
                statuses.Add(e.Object?.Status);
            }
        });
        // Waiting for Started makes sure the stream is open before the close.
        Until(() => Locked(statuses, () => statuses.Contains("Started")));
        Step<MainPage>("tap Close Room");
        Until(() => Locked(statuses, () => statuses.Contains("Stopped")));
        Assert.Null(await db.Child(code).OnceSingleAsync<object>());
    }

    [Fact]
    public async Task RoomChecksFindRoomsThatExistAndAreNotEmpty()
    {
        // Instance is shared by the app and every test; its QuizCode picks the room these calls
        // check.
        QuizData quiz = QuizServiceProvider.Instance;
        quiz.QuizCode = NewCode();
        Assert.True((await new QuizServiceProvider().CreateRoomInFireBase()).Result);
        Assert.True(await new QuizServiceProvider().IsRoomExist());
        Assert.True(await QuizServiceProvider.CheckIfKeyExists(quiz.QuizCode));

        string empty = NewCode();
        // A room written as an empty object must count as not existing.
        await new HttpClient().PutAsync($"{database.Url}/{empty}.json", new StringContent("{}"));
        Assert.False(await QuizServiceProvider.CheckIfKeyExists(empty));

        quiz.QuizCode = NewCode();
        Assert.False(await new QuizServiceProvider().IsRoomExist());
        Assert.False(await QuizServiceProvider.CheckIfKeyExists(quiz.QuizCode));
    }

    private void OpenCreateRoom()
    {
        Step<AdvancedModeOptions>("tap Advanced Mode");
        Step<CreateRoom>("tap Create Room");
        Until(() => Code() != null);
    }

    private string CreateRoomAsHost()
    {
        OpenCreateRoom();
        Do("type Buzzer Room Name / Topic = Friday Quiz");
        Step<QuizStartUI>("tap Create Room");
        return Code();
    }

    private string HostQuizPage()
    {
        string code = CreateRoomAsHost();
        Step<QuizPage>("tap Start Quiz");
        return code;
    }

    private void OpenJoiningPage()
    {
        Step<AdvancedModeOptions>("tap Advanced Mode");
        Step<JoiningPage>("tap Join Room");
    }

    /// <summary>
    /// The other device opens a room; this one joins it as Alice and waits for the start.
    /// </summary>
    private async Task<string> JoinRoom()
    {
        string code = NewCode();
        await db.Child(code).PostAsync(new QuizData { CurrentUserName = "Friday Quiz", QuizCode = code, IsHost = true });
        OpenJoiningPage();
        Do($"type Room Code = {code}", "type Name / Team = Alice", "tap Join Quiz Room");
        Until(() => Screen().Contains("Waiting for host to start"));
        return code;
    }

    private async Task<string> PlayRoom()
    {
        string code = await JoinRoom();
        await PostStatus(code, "Started");
        UntilOn<QuizPlay>();
        Until(() => Screen().Contains("(Buzz)"));
        return code;
    }

    private Task PostStatus(string code, string status)
    {
        return db.Child(code).Child("Status").PostAsync(new QuizStatus { Status = status });
    }

    private Task Press(string code, string userName, string buzzerTime)
    {
        return db.Child(code).Child("game").PostAsync(new UserDetails { UserName = userName, BuzzerTime = buzzerTime });
    }

    private List<UserDetails> Presses(string code)
    {
        // Blocks so Until can poll it; a missing game node reads as null and gives an empty list.
        var presses = db.Child(code).Child("game").OnceSingleAsync<Dictionary<string, UserDetails>>().GetAwaiter().GetResult();
        return presses?.Values.ToList() ?? [];
    }

    private async Task<List<string>> Statuses(string code)
    {
        var statuses = await db.Child(code).Child("Status").OnceSingleAsync<Dictionary<string, QuizStatus>>();
        return statuses.Values.Select(s => s.Status).ToList();
    }

    private static string NewCode()
    {
        // A fresh code per test keeps the tests on the shared database apart.
        return "Room" + Guid.NewGuid().ToString("N")[..8];
    }

    private string Code()
    {
        return ((MainViewModel)phone.CurrentPage.BindingContext).QuizCode;
    }

    private void Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            // Runs on the main thread without Act's settle and print; tests poll with Until
            // instead.
            phone.Invoke(() => phone.Run(command));
        }
    }

    private void Step<TPage>(string command)
    {
        Do(command);
        UntilOn<TPage>();
    }

    private void UntilOn<TPage>()
    {
        Until(() => phone.CurrentPage is TPage);
    }

    private string Screen()
    {
        return phone.Invoke(phone.Screen);
    }

    private string Output()
    {
        lock (output)
        {
            return text.ToString();
        }
    }

    /// <summary>
    /// Runs the steps while the app's database client points at a port where nothing answers.
    /// </summary>
    private static void WhileTheDatabaseDoesNotAnswer(Action steps)
    {
        FirebaseClient client = QuizServiceProvider.firebaseClient;
        // The field is static, so the app uses this client. xUnit runs the tests of one class one
        // at a time, so no other test sees it, and finally restores it even when a step fails.
        QuizServiceProvider.firebaseClient = new FirebaseClient("http://127.0.0.1:1");
        try
        {
            steps();
        }
        finally
        {
            QuizServiceProvider.firebaseClient = client;
        }
    }

    /// <summary>
    /// Records, for each change of a bound list, whether it was made on the main thread.
    /// </summary>
    private static ConcurrentQueue<bool> Changes<T>(ObservableCollection<T> list)
    {
        var onMainThread = new ConcurrentQueue<bool>();
        list.CollectionChanged += (_, _) => onMainThread.Enqueue(MainThread.IsMainThread);
        return onMainThread;
    }

    /// <summary>
    /// statuses is filled on the listener's thread, so reads take the same lock.
    /// </summary>
    private static bool Locked(object gate, Func<bool> condition)
    {
        lock (gate)
        {
            return condition();
        }
    }

    private static void Until(Func<bool> condition)
    {
        // Polls every 50 ms and fails after ten seconds.
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "The app did not get there in time.");
            Thread.Sleep(50);
        }
    }
}
