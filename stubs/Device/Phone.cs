// Stand-in for the phone: the MAUI platform's part, which no machine here has. It sets up the
// platform's services, calls MauiProgram.CreateMauiApp(), makes App's window and runs the UI thread;
// it shows the screen as text and takes a person's taps as typed commands (see Do). Permissions are
// granted, as the person allows them; alerts print "[alert] <title>: <message> [<accept>/<cancel>]"
// and wait for `answer`.
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Plugin.Firebase.CloudMessaging;
using Plugin.LocalNotification;

namespace RadioOnline.Device;

public class Phone
{
    static Phone? current;

    readonly UiThread ui = new UiThread();
    readonly Screen screen = new Screen();
    readonly ActivityListener requests;
    int inFlight;
    DateTime lastAnswer;
    (TaskCompletionSource<bool> answer, string? accept, string? cancel)? alert;

    public MauiApp MauiApp { get; private set; } = null!;
    public Application App { get; private set; } = null!;
    public Exception? Crash { get; private set; }
    public bool Quit { get; private set; }
    public event Action? Quitting;
    public event Action<Exception>? Crashed;

    Phone()
    {
        ui.Crashed += ex =>
        {
            Crash = ex;
            Console.WriteLine("[crash] " + ex);
            Crashed?.Invoke(ex);
        };
        requests = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "System.Net.Http",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStarted = _ => Interlocked.Increment(ref inFlight),
            ActivityStopped = _ =>
            {
                lastAnswer = DateTime.Now;
                Interlocked.Decrement(ref inFlight);
            }
        };
        ActivitySource.AddActivityListener(requests);
    }

    public static Phone Start(string api, string dataFolder)
    {
        var phone = current = new Phone();
        // Callers that wait on the UI thread (a test host, the command loop) hold pool threads; the
        // app's timers and answers must not queue behind them.
        ThreadPool.SetMinThreads(32, 32);
        Essentials.Install(dataFolder);
        DispatcherProvider.SetCurrent(phone.ui);
        DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(new FontSizes());
        new Harmony("radioonline.device").PatchAll(typeof(Phone).Assembly);
        RadioOnline.App._apiUrl = api;
        phone.ui.Invoke(() =>
        {
            phone.MauiApp = MauiProgram.CreateMauiApp();
            phone.App = (Application)phone.MauiApp.Services.GetService(typeof(IApplication))!;
            phone.App.Handler = new PlatformHandler(new MauiContext(phone.MauiApp.Services));
            ((IApplication)phone.App).CreateWindow(null);
            return Present(null);
        });
        // The app starts its first requests off the UI thread: give them a moment to begin.
        Thread.Sleep(500);
        phone.Settle();
        return phone;
    }

    // Waits until no request is open and the UI thread has been quiet for a moment, the last answer
    // included: its body is read and handed to the UI thread after the request ends.
    public void Settle(double seconds = 10)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            Thread.Sleep(50);
            var quiet = DateTime.Now - TimeSpan.FromMilliseconds(150);
            if (Volatile.Read(ref inFlight) == 0 && ui.Idle && ui.LastWork < quiet && lastAnswer < quiet)
                return;
        }
    }

    // The platform shows the top page, making it first where it is a flyout item's page.
    static string? Present(string? shown)
    {
        Screen.TopPage();
        return shown;
    }

    Page Top => Screen.TopPage() ?? throw new InvalidOperationException("no page");

    public string Show() => ui.Invoke(() => screen.Render(Top));

    // Runs work on the UI thread, as the platform runs the app's code.
    public T Run<T>(Func<T> work) => ui.Invoke(work);

    // Runs one command as a person gives it and answers with the screen, or what the command shows.
    public string Do(string command)
    {
        var words = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return "";
        string Arg(int i) => words.Length > i ? words[i] : throw new ArgumentException($"'{words[0]}' needs more words");
        string Rest(int i) => string.Join(' ', command.Trim().Split(' ', i + 1, StringSplitOptions.RemoveEmptyEntries).Skip(i));
        string? shown = ui.Invoke(() => Present(words[0] switch
        {
            "show" => null,
            "menu" => Menu(),
            "go" => Go(Rest(1)),
            "tap" => Tap(Rest(1)),
            "item" => Item(Arg(1), int.Parse(Arg(2))),
            "type" => Type(Arg(1), words.Length > 2 ? words[2] : ""),
            "pick" => Pick(Arg(1), int.Parse(Arg(2))),
            "slide" => Slide(Arg(1), double.Parse(Arg(2), System.Globalization.CultureInfo.InvariantCulture)),
            "back" => Back(),
            "answer" => Answer(Rest(1)),
            "notify" => Notify(Rest(1)),
            "action" => LocalNotificationCenter.Current.TapAction(int.Parse(Arg(1))) ? null : "no such action",
            "wait" => null,
            "quit" => Exit(),
            _ => $"unknown command '{words[0]}': show, menu, go, tap, item, type, pick, slide, back, answer, notify, action, wait, quit"
        }));
        if (words[0] == "wait")
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg(1), System.Globalization.CultureInfo.InvariantCulture)));
        Settle();
        if (Crash != null)
            throw new InvalidOperationException("the app crashed", Crash);
        return shown ?? Show();
    }

    Shell Shell => Application.Current?.Windows[0].Page as Shell ?? throw new InvalidOperationException("the shell is not shown");

    string Menu()
    {
        var lines = Shell.Items.Select((item, i) =>
            $"{i + 1}. {Screen.Show((item as RadioOnline.Controls.FlyoutItemIconFont)?.IconGlyph)} {item.Title}{(item == Shell.CurrentItem ? " <" : "")}").ToList();
        if (Shell.FlyoutHeader is Element header)
            lines.AddRange(((IVisualTreeElement)header).GetVisualTreeDescendants().OfType<Image>().Select(i => $"header image: {(i.Source as UriImageSource)?.Uri}"));
        if (Shell.FlyoutFooter is Layout footer)
            lines.AddRange(footer.OfType<Button>().Select(b => $"footer [{Screen.Show(b.Text)}]"));
        return string.Join("\n", lines) + "\n";
    }

    string? Go(string target)
    {
        var items = Shell.Items.ToList();
        var item = int.TryParse(target, out int n) ? items.ElementAtOrDefault(n - 1)
            : items.FirstOrDefault(i => i.Title.Equals(target, StringComparison.OrdinalIgnoreCase));
        if (item == null)
            return $"no menu item '{target}'";
        Shell.CurrentItem = item;
        return null;
    }

    string? Tap(string target)
    {
        if (Shell.FlyoutFooter is Layout footer && footer.OfType<Button>().FirstOrDefault(b => Screen.Show(b.Text) == target) is Button social)
            target = "";
        else
            social = null;
        var element = social ?? screen.Find(Top, target);
        switch (element)
        {
            case null:
                return $"nothing to tap: '{target}'";
            case Button button:
                if (!button.IsEnabled)
                    return $"'{target}' is disabled";
                button.SendClicked();
                return null;
            case ToolbarItem toolbar:
                ((IMenuItemController)toolbar).Activate();
                return null;
        }
        for (var e = element; e != null; e = e.Parent)
        {
            if (e is ViewCell cell && cell.Parent is ListView list)
                return Row(list, cell);
            if (e is View view && SendTapped(view))
                return null;
        }
        return $"'{target}' takes no tap";
    }

    // The view's tap gesture takes the tap, where it has one.
    static bool SendTapped(View view)
    {
        if (view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is not TapGestureRecognizer tap)
            return false;
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(tap, new object?[] { view, null });
        return true;
    }

    static string? Row(ListView list, Cell cell)
    {
        int index = ((ITemplatedItemsView<Cell>)list).TemplatedItems.IndexOf(cell);
        list.NotifyRowTapped(index, cell);
        return null;
    }

    string? Item(string name, int number)
    {
        switch (screen.Find(Top, name))
        {
            case ListView list:
                var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                return number >= 1 && number <= cells.Count ? Row(list, cells[number - 1]) : $"'{name}' has no row {number}";
            case CollectionView collection:
                var views = screen.ItemViews(collection);
                if (number < 1 || number > views.Count)
                    return $"'{name}' has no item {number}";
                var view = views[number - 1];
                return ((IVisualTreeElement)view).GetVisualTreeDescendants().Prepend(view).OfType<View>().Any(SendTapped)
                    ? null : $"the items of '{name}' take no tap";
            default:
                return $"no list '{name}'";
        }
    }

    string? Type(string name, string text)
    {
        if (screen.Find(Top, name) is not InputView input)
            return $"no entry '{name}'";
        input.Text = text;
        return null;
    }

    string? Pick(string name, int number)
    {
        if (screen.Find(Top, name) is not Picker picker)
            return $"no picker '{name}'";
        if (number < 1 || number > picker.Items.Count)
            return $"'{name}' has no choice {number}";
        picker.SelectedIndex = number - 1;
        return null;
    }

    string? Slide(string name, double value)
    {
        if (screen.Find(Top, name) is not Slider slider)
            return $"no slider '{name}'";
        ((ISlider)slider).DragStarted();
        slider.Value = value;
        ((ISlider)slider).DragCompleted();
        return null;
    }

    string? Back()
    {
        var root = Application.Current!.Windows[0].Page!;
        if (root.Navigation.ModalStack.Count > 0)
            root.Navigation.PopModalAsync();
        else if (root is Shell shell && shell.Navigation.NavigationStack.Count > 1)
            shell.Navigation.PopAsync();
        else
            return "nothing to go back to";
        return null;
    }

    string? Answer(string button)
    {
        if (alert is not var (answer, accept, cancel))
            return "no alert to answer";
        if (button != accept && button != cancel)
            return $"the alert offers [{accept}/{cancel}]";
        alert = null;
        answer.SetResult(button == accept && accept != null);
        return null;
    }

    string? Notify(string pairs)
    {
        var data = Regex.Matches(pairs, @"(\w+)=(""[^""]*""|\S+)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Trim('"'));
        CrossFirebaseCloudMessaging.Current.OnNotificationTapped(new FCMNotification(data));
        return null;
    }

    string Exit()
    {
        Quit = true;
        Quitting?.Invoke();
        return "";
    }

    // The phone's named font sizes ("Small", "Medium", ...).
    class FontSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
    {
        /// <summary>
        /// These sizes are fixed, the same for every element type, and useOldSizes is ignored; each
        /// MAUI platform supplies its own values.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small or NamedSize.Default => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body or NamedSize.Subtitle => 16,
            NamedSize.Caption => 12,
            NamedSize.Title => 24,
            _ => 96
        };
    }

    [HarmonyPatch(typeof(Page), nameof(Page.DisplayAlertAsync), typeof(string), typeof(string), typeof(string), typeof(string), typeof(FlowDirection))]
    static class AlertPatch
    {
        /// <summary>
        /// This replaces the dialog: nothing is drawn, and returning false skips MAUI's
        /// DisplayAlertAsync. The returned task stays pending until an `answer` command arrives. A
        /// newer alert replaces an unanswered one, and that older task then never completes.
        /// </summary>
        static bool Prefix(string title, string message, string? accept, string? cancel, ref Task<bool> __result)
        {
            var answer = new TaskCompletionSource<bool>();
            current!.alert = (answer, accept, cancel);
            Console.WriteLine($"[alert] {title}: {message} [{string.Join("/", new[] { accept, cancel }.Where(b => b != null))}]");
            __result = answer.Task;
            return false;
        }
    }

    [HarmonyPatch(typeof(Permissions.BasePlatformPermission))]
    static class PermissionPatch
    {
        /// <summary>
        /// Every platform permission reads as Granted without asking, and no rationale is ever due;
        /// on a device, the person could deny it.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(nameof(Permissions.BasePlatformPermission.CheckStatusAsync))]
        static bool Check(ref Task<PermissionStatus> __result) => Granted(ref __result);

        [HarmonyPrefix, HarmonyPatch(nameof(Permissions.BasePlatformPermission.RequestAsync))]
        static bool Request(ref Task<PermissionStatus> __result) => Granted(ref __result);

        [HarmonyPrefix, HarmonyPatch(nameof(Permissions.BasePlatformPermission.ShouldShowRationale))]
        static bool Rationale(ref bool __result)
        {
            __result = false;
            return false;
        }

        static bool Granted(ref Task<PermissionStatus> result)
        {
            result = Task.FromResult(PermissionStatus.Granted);
            return false;
        }
    }

    // The platform's side of the application: the MauiContext through which animations find their
    // manager, and the Quit that ends the app.
    class PlatformHandler : IElementHandler
    {
        public PlatformHandler(IMauiContext context) => MauiContext = context;
        /// <summary>
        /// No native view exists, and UpdateValue ignores every property change because nothing is
        /// drawn.
        /// </summary>
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext { get; private set; }
        public void SetMauiContext(IMauiContext context) => MauiContext = context;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void DisconnectHandler() => VirtualView = null;

        /// <summary>
        /// Only "Terminate", the command that Application.Quit sends, has an effect: it sets Quit
        /// and raises Quitting through Exit instead of closing a process. Every other command is
        /// ignored.
        /// </summary>
        public void Invoke(string command, object? args)
        {
            if (command != "Terminate")
                return;
            Console.WriteLine("[app] Quit");
            current!.Exit();
        }
    }
}
