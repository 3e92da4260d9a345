// Stand-in for the phone. No MAUI platform runs on this machine (no workload, no device), so this
// does the phone's part and no more over the app's real classes: a main thread, the app started as a
// platform starts it, handler stand-ins so that pages appear and alerts show, a clipboard, the
// screen printed as text, and taps and typing taken from commands.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace Buzzer.Host;

/// <summary>
/// Implements IClipboard so the app's clipboard writes are printed here and tests can read them
/// back.
/// </summary>
public class Phone : IClipboard
{
    /// <summary>
    /// Static: one main thread and dispatcher for the whole process, shared by every Phone; Settle
    /// waits on it.
    /// </summary>
    static readonly MainThreadStandIn mainThread = new();
    readonly TextWriter output;
    IMauiContext mauiContext;
    Shell shell;
    /// <summary>
    /// True while Act runs, so a page appearing during a command leaves printing to Act's final
    /// Print.
    /// </summary>
    bool inCommand;
    string clipboardText;
    /// <summary>
    /// Last printed screen; Print(false) stays silent while the screen is unchanged.
    /// </summary>
    string lastScreen;

    public Phone(TextWriter output)
    {
        this.output = output;
    }

    public Page CurrentPage => Invoke(() => shell.CurrentPage);

    /// <summary>
    /// Starts the app and shows its first page, as a platform does.
    /// </summary>
    public void Start()
    {
        Act(() =>
        {
            // SetDefault is not public, so reflection installs this Phone as Clipboard.Default;
            // the latest Phone started replaces any earlier one.
            typeof(Clipboard).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [this]);
            var services = new ServiceCollection();
            // The key must be this exact string for alerts to reach ShowAlert.
            services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) => ShowAlert);
            // Built before the app so the window and every page handler share these services.
            mauiContext = new MauiContext(services.BuildServiceProvider());
            var app = (Application)MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
            app.PageAppearing += (_, page) => PageAppeared(page);
            // Asked through IApplication with an activation state, as a platform asks the app for
            // its window.
            var window = (Window)((IApplication)app).CreateWindow(new ActivationState(mauiContext));
            shell = (Shell)window.Page;
            window.Handler = new WindowHandler(mauiContext);
            shell.Handler = new PageHandler(mauiContext);
            // The Shell's first content (item, section, content) is built if needed and handled
            // here, so the first screen has a page to read.
            PageAppeared((Page)((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent());
        });
    }

    /// <summary>
    /// Carries out one command, waits for the app to settle, and prints the screen.
    /// </summary>
    public void Command(string command)
    {
        Act(() => Run(command));
    }

    /// <summary>
    /// Must run off the main thread: Settle sleeps while that thread works, so calling it there
    /// would wait on itself forever.
    /// </summary>
    void Act(Action action)
    {
        inCommand = true;
        Invoke(action);
        // Printing after Settle shows the state after the awaited work that the action queued.
        Settle();
        Invoke(() => Print(true));
        inCommand = false;
    }

    /// <summary>
    /// Runs on the main thread, through Act or Invoke, and searches only the visible elements of
    /// the current page. The verb ends at the first space, so 'tap Create Room' taps the button
    /// whose Text is 'Create Room'.
    /// </summary>
    public void Run(string command)
    {
        string verb = command.Split(' ')[0];
        string argument = command.Substring(verb.Length).Trim();
        var elements = new List<Element>();
        Collect(shell.CurrentPage, elements);
        switch (verb)
        {
            case "tap":
                // Buttons are matched first, then label context-menu items with the same text.
                if (elements.OfType<Button>().FirstOrDefault(b => b.Text == argument) is Button button)
                {
                    if (!button.IsEnabled)
                    {
                        output.WriteLine($"'{argument}' is not enabled");
                        return;
                    }
                    button.SendClicked();
                    return;
                }
                var item = elements.OfType<Label>().Select(FlyoutBase.GetContextFlyout).OfType<MenuFlyout>()
                    .SelectMany(menu => menu).OfType<MenuFlyoutItem>().FirstOrDefault(i => i.Text == argument);
                if (item != null)
                {
                    ((IMenuItemController)item).Activate();
                    return;
                }
                break;
            case "type":
                // Splits at the first '=' only, so the typed text may itself hold '='; both sides
                // are trimmed.
                string[] parts = argument.Split('=', 2);
                if (parts.Length == 2 && elements.OfType<Entry>().FirstOrDefault(e => e.Placeholder == parts[0].Trim()) is Entry entry)
                {
                    if (entry.IsEnabled)
                    {
                        entry.Text = parts[1].Trim();
                    }
                    else
                    {
                        output.WriteLine($"'{entry.Placeholder}' is not enabled");
                    }
                    return;
                }
                break;
            case "pick":
                // The first visible picker holding that exact item wins.
                if (elements.OfType<Picker>().FirstOrDefault(p => p.Items.Contains(argument)) is Picker picker)
                {
                    picker.SelectedIndex = picker.Items.IndexOf(argument);
                    return;
                }
                break;
            // Does nothing; Act prints the screen anyway.
            case "show":
                return;
        }
        // Unknown verbs, empty commands and unmatched arguments all end here.
        output.WriteLine($"Nothing on the screen takes '{command}'");
    }

    /// <summary>
    /// The current page as text: labels (with their context-menu items), [text boxes], (buttons),
    /// pickers, the rows of lists, and (busy) for a running indicator.
    /// </summary>
    public string Screen()
    {
        var text = new StringBuilder($"== {shell.CurrentPage.GetType().Name}\n");
        var elements = new List<Element>();
        Collect(shell.CurrentPage, elements);
        foreach (var element in elements)
        {
            switch (element)
            {
                case Label label when !string.IsNullOrEmpty(label.Text):
                    var menu = FlyoutBase.GetContextFlyout(label) as MenuFlyout;
                    // The text is transformed as the label would show it; menu items follow in
                    // brackets.
                    text.AppendLine(TextTransformUtilities.GetTransformedText(label.Text, label.TextTransform) + string.Concat(menu?.OfType<MenuFlyoutItem>().Select(i => $" [{i.Text}]") ?? []));
                    break;
                case Entry entry:
                    text.AppendLine($"[{entry.Placeholder}: {entry.Text}]" + (entry.IsEnabled ? "" : " disabled"));
                    break;
                case Button button:
                    text.AppendLine($"({button.Text})" + (button.IsEnabled ? "" : " disabled"));
                    break;
                case Picker picker:
                    text.AppendLine($"<{picker.Title}: {(picker.SelectedIndex < 0 ? "" : picker.Items[picker.SelectedIndex])}> of {string.Join(", ", picker.Items)}");
                    break;
                case ActivityIndicator { IsRunning: true }:
                    text.AppendLine("(busy)");
                    break;
                case ListView list:
                    // Rows are a snapshot, each rendered from ItemTemplate with the row as binding
                    // context, so the template must make a ViewCell. A null ItemsSource prints no
                    // rows.
                    foreach (var row in list.ItemsSource?.Cast<object>().ToList() ?? [])
                    {
                        var cell = (ViewCell)list.ItemTemplate.CreateContent();
                        cell.BindingContext = row;
                        var cellElements = new List<Element>();
                        Collect(cell.View, cellElements);
                        text.AppendLine("- " + string.Join("  ", cellElements.OfType<Label>().Select(l => l.Text)));
                    }
                    break;
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Runs inline when already on the main thread, which would otherwise wait on itself. Otherwise
    /// it blocks until the main thread has run it and rethrows the exception here.
    /// </summary>
    public T Invoke<T>(Func<T> func)
    {
        if (!mainThread.IsDispatchRequired)
        {
            return func();
        }
        var done = new TaskCompletionSource<T>();
        mainThread.Dispatch(() =>
        {
            try
            {
                done.SetResult(func());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action)
    {
        Invoke(() =>
        {
            action();
            return true;
        });
    }

    /// <summary>
    /// Waits until the main thread has had nothing to do for a while.
    /// </summary>
    static void Settle()
    {
        // Sleeps 300 ms before each check, so delayed prints (also 300 ms) get queued first. Work
        // still waiting on a timer or the network is not in the queue and is not waited for.
        do
        {
            Thread.Sleep(300);
        }
        while (mainThread.Busy);
    }

    /// <summary>
    /// The visible elements of the page in tree order; a list's rows are printed from the list.
    /// </summary>
    static void Collect(Element element, List<Element> elements)
    {
        // A hidden element hides its whole subtree.
        if (element is VisualElement { IsVisible: false })
        {
            return;
        }
        elements.Add(element);
        // A list's children are not walked; Screen renders its rows from ItemsSource.
        if (element is not ListView)
        {
            foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            {
                Collect(child, elements);
            }
        }
    }

    void Print(bool always)
    {
        string screen = Screen();
        if (always || screen != lastScreen)
        {
            output.WriteLine(screen);
        }
        lastScreen = screen;
    }

    void PageAppeared(Page page)
    {
        // The Shell already got its handler in Start.
        if (page == shell)
        {
            return;
        }
        page.Handler ??= new PageHandler(mauiContext);
        if (!inCommand)
        {
            // Outside a command (for example a page pushed by a database event), this prints 300
            // ms later, and only if the screen changed.
            mainThread.DispatchDelayed(TimeSpan.FromMilliseconds(300), () => Print(false));
        }
    }

    Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        output.WriteLine($"ALERT {alert.Title}: {alert.Message}");
        // True only when an accept button is given. DisplayAlert(title, message, "OK") has none,
        // so it answers false.
        return Task.FromResult(alert.Accept != null);
    }

    public bool HasText => clipboardText != null;

    public event EventHandler<EventArgs> ClipboardContentChanged;

    public Task SetTextAsync(string text)
    {
        clipboardText = text;
        output.WriteLine($"CLIPBOARD {text}");
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string> GetTextAsync()
    {
        return Task.FromResult(clipboardText);
    }

    /// <summary>
    /// The platform element is a bare object and the mapper is empty, so no window property maps to
    /// anything.
    /// </summary>
    class WindowHandler : ElementHandler<IWindow, object>
    {
        public WindowHandler(IMauiContext context) : base(new PropertyMapper<IWindow>())
        {
            SetMauiContext(context);
        }

        protected override object CreatePlatformElement() => new();
    }

    /// <summary>
    /// Same for pages: enough for a page to count as handled, with nothing drawn.
    /// </summary>
    class PageHandler : ViewHandler<IView, object>
    {
        public PageHandler(IMauiContext context) : base(new PropertyMapper<IView>())
        {
            SetMauiContext(context);
        }

        protected override object CreatePlatformView() => new();
    }

    /// <summary>
    /// The phone's main thread: runs what is dispatched to it one at a time, and continues awaits
    /// begun on it there.
    /// </summary>
    class MainThreadStandIn : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        /// <summary>
        /// BlockingCollection defaults to a FIFO queue, so work runs in the order it was
        /// dispatched.
        /// </summary>
        readonly BlockingCollection<Action> queue = new();
        readonly Thread thread;
        volatile bool running;

        public MainThreadStandIn()
        {
            thread = new Thread(() =>
            {
                // Awaits begun on this thread continue through Post, back into this queue.
                SetSynchronizationContext(this);
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    // The queue count drops as soon as an action is taken out, so this flag keeps
                    // Busy true until it finishes.
                    running = true;
                    action();
                    running = false;
                }
            }) { IsBackground = true };
            thread.Start();
            // GetForCurrentThread returns this dispatcher on every thread.
            DispatcherProvider.SetCurrent(this);
        }

        public bool Busy => running || queue.Count > 0;

        public bool IsDispatchRequired => Thread.CurrentThread != thread;

        public bool Dispatch(Action action)
        {
            queue.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            // The action joins the queue only after the delay, so Busy does not count it until
            // then.
            Task.Delay(delay).ContinueWith(_ => queue.Add(action));
            return true;
        }

        /// <summary>
        /// Asking for a dispatcher timer throws.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

        public IDispatcher GetForCurrentThread() => this;

        public override void Post(SendOrPostCallback callback, object state) => queue.Add(() => callback(state));
    }
}
