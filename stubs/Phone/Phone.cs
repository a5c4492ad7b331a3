// Stand-in for the Android phone, which can't run here: it hosts the real App as Android does and
// does Android's part for it, and no more: the UI thread with its timers, secure storage kept in a
// file, device info, the web views (shown as text, with the fields typed into them), alerts, links
// opened in another app, the back button and quitting. Commands: fill ID TEXT, tap URL, back.
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using _raltaVan;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace PhoneStub;

public class Phone
{
    static readonly HttpClient http = new();
    readonly UiLoop loop = new();
    readonly IMauiContext context;
    readonly Dictionary<WebView, Dictionary<string, string>> fields = new();
    readonly Dictionary<WebView, (WebViewSource Source, string Html)> bodies = new();
    readonly Dictionary<WebView, WebViewSource> loaded = new();
    Window window;
    string lastScreen;

    public bool HasQuit { get; private set; }

    public Phone()
    {
        SynchronizationContext.SetSynchronizationContext(loop);
        DispatcherProvider.SetCurrent(loop);
        SetInternal(typeof(SecureStorage), "SetDefault", new FileStorage(Environment.GetEnvironmentVariable("PHONE_STORAGE") ?? "phone-storage.json"));
        SetInternal(typeof(DeviceInfo), "SetCurrent", new AndroidDevice());
        SetInternal(typeof(Launcher), "SetDefault", new Opener());
        context = new MauiContext(new ServiceCollection()
            .AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (page, alert) =>
            {
                Console.WriteLine($"alert: {alert.Title}: {alert.Message} [{alert.Cancel}]");
                return Task.FromResult(false);
            })
            .BuildServiceProvider());
    }

    static void SetInternal(Type type, string setter, object value) =>
        type.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [value]);

    /// <summary>
    /// Starts the app as Android does, shows the splash, and waits for the app to replace it.
    /// </summary>
    public void Start()
    {
        var app = (Application)MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
        app.Handler = new Handler(this);
        window = (Window)((IApplication)app).CreateWindow(null);
        window.Handler = new Handler(this);
        var splash = window.Page;
        Settle();
        loop.RunUntil(() => window.Page != splash);
        Settle();
    }

    public void Command(string line)
    {
        var words = line.Split(' ', 3);
        var view = (Top() as ContentPage)?.Content as WebView;
        if (words[0] == "fill" && words.Length > 1)
        {
            if (Regex.IsMatch(Html(view), $"id=\"{Regex.Escape(words[1])}\""))
                fields[view][words[1]] = words.Length > 2 ? words[2] : "";
            else
                Console.WriteLine($"no field {words[1]}");
        }
        else if (words[0] == "tap" && words.Length > 1)
        {
            var url = new Uri(new Uri("file:///android_asset/"), words[1]).ToString();
            ((IWebViewController)view).SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, view.Source, url));
        }
        else if (words[0] == "back")
        {
            (window.Navigation.ModalStack.LastOrDefault() ?? window.Page).SendBackButtonPressed();
        }
        else
        {
            Console.WriteLine("commands: fill ID TEXT, tap URL, back");
        }
        Settle();
    }

    /// <summary>
    /// The top modal page, else the top of the Shell's stack, else the window's page (the splash).
    /// </summary>
    Page Top() => window.Navigation.ModalStack.LastOrDefault() ?? ShellPage();

    Page ShellPage() => window.Page is Shell shell
        ? shell.CurrentItem.CurrentItem.Stack.LastOrDefault() ?? (Page)shell.CurrentItem.CurrentItem.CurrentItem.Content
        : window.Page;

    /// <summary>
    /// Runs the app's work until it is idle and prints the screen; then the shown web views load,
    /// as on a phone the Shell's page loads under a modal page, and so on until nothing is left.
    /// </summary>
    void Settle()
    {
        var force = true;
        while (!HasQuit)
        {
            loop.RunUntilIdle();
            var shown = new[] { window.Page, ShellPage(), window.Navigation.ModalStack.LastOrDefault() }.Where(page => page != null).Distinct().ToList();
            foreach (var page in shown.Where(page => page.Handler == null))
                page.Handler = new Handler(this);
            if (HasQuit)
                break;
            Print(force);
            force = false;
            var views = shown.Select(page => (page as ContentPage)?.Content as WebView)
                .Where(view => view != null && !(loaded.TryGetValue(view, out var source) && source == view.Source)).ToList();
            if (views.Count == 0)
                break;
            foreach (var view in views)
            {
                Html(view);
                loaded[view] = view.Source;
                ((IWebViewController)view).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, view.Source, Url(view.Source), WebNavigationResult.Success));
            }
        }
    }

    static string Url(WebViewSource source) => (source as UrlWebViewSource)?.Url ?? "file:///android_asset/";

    /// <summary>
    /// The HTML a web view shows: its own, or the body of a GET of its address.
    /// </summary>
    string Html(WebView view)
    {
        if (!fields.ContainsKey(view))
        {
            fields[view] = new Dictionary<string, string>();
            ((IWebViewController)view).EvaluateJavaScriptRequested += script => Task.FromResult(Script(view, script));
        }
        if (!bodies.TryGetValue(view, out var body) || body.Source != view.Source)
        {
            var html = (view.Source as HtmlWebViewSource)?.Html ?? http.GetAsync(Url(view.Source)).Result.Content.ReadAsStringAsync().Result;
            bodies[view] = body = (view.Source, html);
        }
        return body.Html;
    }

    string Script(WebView view, string script)
    {
        Console.WriteLine($"script: {script}");
        var read = Regex.Match(script, @"^document\.getElementById\('([^']*)'\)\.value;?$");
        return read.Success ? fields[view].GetValueOrDefault(read.Groups[1].Value) : null;
    }

    void Print(bool force)
    {
        var page = Top();
        var view = (page as ContentPage)?.Content as WebView;
        var screen = $"== {page.GetType().Name}\n{(view == null ? "" : Render(Html(view)))}";
        if (force || screen != lastScreen)
            Console.Write(screen);
        lastScreen = screen;
    }

    static readonly string[] Blocks = ["body", "div", "p", "h1", "h2", "h3", "form", "br"];
    static readonly string[] Voids = ["input", "br", "meta", "link", "img", "hr"];

    /// <summary>
    /// The visible text, line by line (fields as [id placeholder]), then the links and form actions;
    /// what a "hide" class or display:none hides is left out.
    /// </summary>
    static string Render(string html)
    {
        html = Regex.Replace(html, @"<(style|script)\b.*?</\1>|<!.*?>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        var text = new System.Text.StringBuilder();
        var links = new List<string>();
        var open = new Stack<(string Tag, bool Hidden)>();
        var hidden = false;
        foreach (Match token in Regex.Matches(html, @"<(/?)(\w+)([^>]*)>|[^<]+"))
        {
            var tag = token.Groups[2].Value.ToLowerInvariant();
            var attributes = token.Groups[3].Value;
            string Attribute(string name) => Regex.Match(attributes, $"\\b{name}=\"([^\"]*)\"").Groups[1].Value;
            if (!token.Groups[2].Success)
            {
                if (!hidden)
                    text.Append(WebUtility.HtmlDecode(token.Value));
                continue;
            }
            if (token.Groups[1].Value == "/")
            {
                while (open.TryPop(out var element))
                {
                    hidden = element.Hidden;
                    if (element.Tag == tag)
                        break;
                }
            }
            else
            {
                var hides = hidden || Regex.IsMatch(attributes, @"class=""[^""]*\bhide\b|display:\s*none");
                var link = Attribute(tag == "form" ? "action" : "href");
                if (!hides && link != "")
                    links.Add(link);
                if (!hides && tag == "input" && Attribute("type") != "hidden")
                    text.Append($" [{Attribute("id")} {Attribute("placeholder")}] ");
                if (!Voids.Contains(tag))
                {
                    open.Push((tag, hidden));
                    hidden = hides;
                }
            }
            text.Append(Blocks.Contains(tag) ? "\n" : " ");
        }
        var lines = text.ToString().Split('\n').Select(line => Regex.Replace(line, @"\s+", " ").Trim()).Where(line => line != "");
        return string.Join("\n", lines.Append("links: " + string.Join(" ", links))) + "\n";
    }

    /// <summary>
    /// The one handler of the application, the window and the pages: it carries the services that
    /// show alerts, and ends the program when the app quits.
    /// </summary>
    class Handler(Phone phone) : IViewHandler
    {
        public IMauiContext MauiContext => phone.context;
        public IElement VirtualView { get; private set; }
        IView IViewHandler.VirtualView => VirtualView as IView;
        public object PlatformView => null;
        public object ContainerView => null;
        public bool HasContainer { get; set; }
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void DisconnectHandler() { }
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }

        public void Invoke(string command, object args = null)
        {
            if (command == "Terminate")
            {
                Console.WriteLine("quit");
                phone.HasQuit = true;
            }
        }
    }
}

/// <summary>
/// The UI thread: a queue of work run on the thread that made the phone, which is the app's
/// synchronization context and dispatcher. It counts the async void handlers still running.
/// </summary>
class UiLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new();
    readonly int thread = Environment.CurrentManagedThreadId;
    int running;

    public override void Post(SendOrPostCallback callback, object state) => queue.Add(() => callback(state));
    public override void OperationStarted() => Interlocked.Increment(ref running);
    public override void OperationCompleted() => Interlocked.Decrement(ref running);
    public override SynchronizationContext CreateCopy() => this;

    public void RunUntil(Func<bool> done)
    {
        while (!done())
            queue.Take()();
    }

    public void RunUntilIdle() => RunUntil(() => running == 0 && queue.Count == 0);

    public bool IsDispatchRequired => Environment.CurrentManagedThreadId != thread;
    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }
    public IDispatcherTimer CreateTimer() => new LoopTimer(this);
    public IDispatcher GetForCurrentThread() => this;
}

class LoopTimer(UiLoop loop) : IDispatcherTimer
{
    Timer timer;
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; }
    public bool IsRunning => timer != null;
    public event EventHandler Tick;

    public void Start()
    {
        Stop();
        timer = new Timer(_ => loop.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    void OnTick()
    {
        if (!IsRunning)
            return;
        if (!IsRepeating)
            Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Secure storage kept in a JSON file, so a restart finds what the app stored.
/// </summary>
class FileStorage(string path) : ISecureStorage
{
    readonly Dictionary<string, string> values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new();

    public Task<string> GetAsync(string key) => Task.FromResult(values.GetValueOrDefault(key));

    public Task SetAsync(string key, string value)
    {
        values[key] = value;
        Save();
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var removed = values.Remove(key);
        Save();
        return removed;
    }

    public void RemoveAll()
    {
        values.Clear();
        Save();
    }

    void Save() => File.WriteAllText(path, JsonSerializer.Serialize(values));
}

class AndroidDevice : IDeviceInfo
{
    public string Model => "Phone stand-in";
    public string Manufacturer => "stubs";
    public string Name => "phone";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

/// <summary>
/// Another app that opens a link, such as the browser: the phone prints the link.
/// </summary>
class Opener : ILauncher
{
    public Task<bool> OpenAsync(Uri uri)
    {
        Console.WriteLine($"open: {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> CanOpenAsync(Uri uri) => throw new NotImplementedException();
    public Task<bool> OpenAsync(OpenFileRequest request) => throw new NotImplementedException();
    public Task<bool> TryOpenAsync(Uri uri) => throw new NotImplementedException();
}
