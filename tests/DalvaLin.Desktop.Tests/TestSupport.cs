using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Text.Json;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Daemon;
using DalvaLin.Desktop.Integration;
using DalvaLin.Desktop.Ui;
using RegistryKey = Microsoft.Win32.RegistryKey;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalvaLin.Desktop.Tests;

/// <summary>
/// A fresh profile folder (USERPROFILE, so a fresh ~/.dalvalin) and a private registry subtree for one
/// test; the ssg stand-in's folder is put on PATH unless the test asks otherwise.
/// </summary>
internal sealed class TestHome : IDisposable
{
    static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    readonly Func<RegistryKey> _previousHive;
    readonly string _registrySubKey = @"DalvaLinTests\" + Guid.NewGuid().ToString("N");

    public static string SsgDir => Path.Combine(AppContext.BaseDirectory, "ssg");
    public string Profile { get; }
    public string Home => Path.Combine(Profile, ".dalvalin");
    public RegistryKey Registry { get; }

    public TestHome(bool ssgOnPath = true)
    {
        Profile = Path.Combine(Path.GetTempPath(), "dalvalin-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Profile);
        Environment.SetEnvironmentVariable("USERPROFILE", Profile);
        Environment.SetEnvironmentVariable("PATH", ssgOnPath ? SsgDir + Path.PathSeparator + OriginalPath : OriginalPath);
        _previousHive = RegistryHive.CurrentUser;
        Registry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_registrySubKey)!;
        RegistryHive.CurrentUser = () => Registry;
    }

    /// <summary>Everything logged so far under this home.</summary>
    public string Log()
    {
        var dir = Path.Combine(Home, "logs");
        if (!Directory.Exists(dir)) return "";
        return string.Concat(Directory.GetFiles(dir).Select(f =>
        {
            using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(fs).ReadToEnd();
        }));
    }

    public void WaitForLog(string text, int timeoutMs = 30_000) =>
        Wait.Until(() => Log().Contains(text), timeoutMs, "log line: " + text + "\n--- log ---\n" + Log());

    public void Dispose()
    {
        // A daemon the stand-in started for this home must not outlive the test.
        var (liveness, pid) = ProcQuery.CheckPidLiveness(ProcQuery.DaemonPidPath());
        if (liveness == ProcQuery.Liveness.Alive && pid is { } p)
            try { Process.GetProcessById(p).Kill(); } catch { }
        RegistryHive.CurrentUser = _previousHive;
        Registry.Dispose();
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(_registrySubKey, false); } catch { }
        Environment.SetEnvironmentVariable("PATH", OriginalPath);
        try { Directory.Delete(Profile, true); } catch { }
    }
}

internal static class Wait
{
    public static void Until(Func<bool> condition, int timeoutMs = 30_000, string? what = null)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("timed out waiting for " + (what ?? "condition"));
            Thread.Sleep(50);
        }
    }
}

/// <summary>
/// The one thread that does all WinForms work in the test process. Mono marshals every
/// WindowsFormsSynchronizationContext through the thread that first created one, so the UI thread is
/// created once, first, and each DesktopApp runs its message loop on it in turn.
/// </summary>
internal static class UiThread
{
    static readonly BlockingCollection<Action> Jobs = new();
    static WindowsFormsSynchronizationContext _context = null!;
    static volatile bool _loopRunning;

    [ModuleInitializer]
    internal static void Start()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            _context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_context);
            ready.Set();
            foreach (var job in Jobs.GetConsumingEnumerable()) job();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
    }

    /// <summary>Runs f on the UI thread: through the message loop while an app runs, else as a job.</summary>
    public static T Run<T>(Func<T> f)
    {
        T result = default!;
        Exception? error = null;
        void Call() { try { result = f(); } catch (Exception ex) { error = ex; } }
        if (_loopRunning) _context.Send(_ => Call(), null);
        else
        {
            using var done = new ManualResetEventSlim();
            Jobs.Add(() => { Call(); done.Set(); });
            done.Wait();
        }
        if (error is not null) throw error;
        return result;
    }

    public static void Run(Action a) => Run(() => { a(); return 0; });

    /// <summary>
    /// Runs the app's message loop on the UI thread until <paramref name="finished"/>; returns once the app
    /// exists. A quit message left over from the previous app's shutdown (it both exits its thread and the
    /// application) ends one loop early, so the loop is entered again until the app itself is done.
    /// </summary>
    public static ManualResetEventSlim RunLoop(Func<ApplicationContext> create, Func<ApplicationContext, bool> finished, out ApplicationContext app)
    {
        var exited = new ManualResetEventSlim();
        ApplicationContext? created = null;
        Exception? failure = null;
        using var ready = new ManualResetEventSlim();
        Jobs.Add(() =>
        {
            // Mono's Application.Run leaves a plain context behind when it ends; the next app must
            // capture the WinForms one, as a first start does.
            SynchronizationContext.SetSynchronizationContext(_context);
            try { created = create(); }
            catch (Exception ex) { failure = ex; }
            _loopRunning = failure is null;
            ready.Set();
            try { while (failure is null && !finished(created!)) Application.Run(created); }
            finally { _loopRunning = false; exited.Set(); }
        });
        ready.Wait();
        if (failure is not null) throw failure;
        app = created!;
        return exited;
    }
}

/// <summary>
/// Runs a DesktopApp with its message loop on the STA UI thread, as Program.Main does, and reaches into
/// it the way the program joins itself (its windows, tray and daemon manager).
/// </summary>
internal sealed class AppHarness : IDisposable
{
    readonly ManualResetEventSlim _exited;
    public DesktopApp App { get; }

    public AppHarness(params string[] args)
    {
        // Telemetry is one per process and stops for good at an app's shutdown; each app here is a
        // fresh process start.
        typeof(Telemetry).GetField("_shutDown", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Telemetry.Shared, false);
        _exited = UiThread.RunLoop(() =>
        {
            var app = new DesktopApp(args);
            // The daemon manager's readiness wait is a swappable seam: a serve that refuses is
            // given up on after ~2 s instead of ~30 s.
            Field<DaemonManager>(app, "_daemon").WaitForPort = port => PortProbe.WaitForPortAsync(port, 10, 200, 250);
            return app;
        }, app => Field<bool>((DesktopApp)app, "_shuttingDown"), out var created);
        App = (DesktopApp)created;
    }

    static T Field<T>(DesktopApp app, string field) =>
        (T)typeof(DesktopApp).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;

    public T Get<T>(string field) => Field<T>(App, field);

    public T OnUi<T>(Func<T> f) => UiThread.Run(f);

    public void OnUi(Action a) => UiThread.Run(a);

    /// <summary>The window in the given field once its page has loaded.</summary>
    public TWindow WindowAt<TWindow>(string field, string pageSuffix) where TWindow : DesktopWindow
    {
        TWindow? win = null;
        Wait.Until(() => (win = OnUi(() => Get<TWindow?>(field))) is not null
            && OnUi(() => win.Web.CoreWebView2?.Source ?? "").Contains(pageSuffix), 30_000, field + " at " + pageSuffix);
        return win!;
    }

    /// <summary>Clicks the tray menu item whose action is given, as a user would.</summary>
    public void ClickTray(string action) => OnUi(() =>
        Get<TrayController>("_tray").Menu.Items.OfType<ToolStripMenuItem>().First(i => (string?)i.Tag == action).PerformClick());

    public bool WaitForExit(int timeoutMs = 20_000) => _exited.Wait(timeoutMs);

    public void Dispose()
    {
        if (!_exited.IsSet)
        {
            try { OnUi(() => App.GracefulShutdown()); } catch { }
            _exited.Wait(20_000);
        }
        // Under Mono a cancelled WaitForConnectionAsync still accepts one more connection, and the
        // app it belonged to would route it: hand that accept an empty argv so no later app loses one.
        SingleInstance.ForwardArgsToPrimary(Array.Empty<string>());
    }
}

/// <summary>Plays a hosted page: sends rpc-requests through the window's WebView2 and reads what the host posts back.</summary>
internal static class Page
{
    static int _nextId = 1000;

    public static JsonElement Rpc(AppHarness app, DesktopWindow window, string method, object? parameters = null, int timeoutMs = 60_000)
    {
        int id = Interlocked.Increment(ref _nextId);
        string json = JsonSerializer.Serialize(new Dictionary<string, object?> { ["type"] = "rpc-request", ["id"] = id, ["method"] = method, ["params"] = parameters });
        app.OnUi(() => window.Web.CoreWebView2.PostWebMessageFromPage(json));
        JsonElement? response = null;
        Wait.Until(() => (response = Posted(app, window).Cast<JsonElement?>().FirstOrDefault(m =>
            m!.Value.GetProperty("type").GetString() == "rpc-response" && m.Value.GetProperty("id").GetInt32() == id)) is not null,
            timeoutMs, "response to " + method);
        var r = response!.Value;
        Assert.True(r.GetProperty("ok").GetBoolean(), "rpc " + method + " failed: " + r);
        return r.GetProperty("result");
    }

    public static List<JsonElement> Posted(AppHarness app, DesktopWindow window) =>
        app.OnUi(() => window.Web.CoreWebView2.MessagesPostedToPage.ToList())
            .Select(m => JsonDocument.Parse(m).RootElement.Clone()).ToList();

    /// <summary>The payloads of the "setupStatus" messages pushed to the page, in order.</summary>
    public static List<JsonElement> Statuses(AppHarness app, DesktopWindow window) =>
        Posted(app, window).Where(m => m.GetProperty("type").GetString() == "rpc-message"
            && m.GetProperty("name").GetString() == "setupStatus").Select(m => m.GetProperty("payload")).ToList();

    public static JsonElement WaitForStage(AppHarness app, DesktopWindow window, string stage, int timeoutMs = 60_000)
    {
        JsonElement? found = null;
        Wait.Until(() => (found = Statuses(app, window).Cast<JsonElement?>().LastOrDefault(s =>
            s!.Value.TryGetProperty("stage", out var st) && st.GetString() == stage)) is not null, timeoutMs,
            "stage " + stage + "; statuses: " + string.Join(" | ", Statuses(app, window)));
        return found!.Value;
    }
}

/// <summary>
/// Plays a running <c>ssg serve</c> on one of PortProbe's loopback ports: each GET path (query ignored)
/// answers what the test put in <see cref="Routes"/>; unknown paths answer 404. Requests are recorded.
/// </summary>
internal sealed class FakeServe : IDisposable
{
    readonly HttpListener _listener = new();
    public int Port { get; }
    public ConcurrentDictionary<string, Func<byte[]>> Routes { get; } = new();
    public ConcurrentQueue<(string Path, string? Authorization)> Requests { get; } = new();

    public FakeServe()
    {
        Port = PortProbe.DefaultPorts.First(p => !PortProbe.ProbePortAsync(p, 250).GetAwaiter().GetResult());
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public void Json(string path, object body) => Routes[path] = () => JsonSerializer.SerializeToUtf8Bytes(body);

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            Requests.Enqueue((path, ctx.Request.Headers["Authorization"]));
            byte[]? body = Routes.TryGetValue(path, out var route) ? route() : null;
            ctx.Response.StatusCode = body is null ? 404 : 200;
            ctx.Response.ContentType = "application/json";
            if (body is not null) await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            ctx.Response.Close();
        }
    }

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
}
