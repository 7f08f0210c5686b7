/*
 * Unit-tests StartupController with every dependency swapped for a lambda that records its name in
 * _calls or its status in _statuses. Each test builds a controller, awaits RunAsync to the end,
 * and then compares the recorded call sequence and the last status. The tests cover the startup
 * gate's outcomes, each kind of daemon start failure, and a window opener that throws.
 */
using DalvaLin.Desktop.Daemon;
using DalvaLin.Desktop.Rpc;

namespace DalvaLin.Desktop.Tests;

public class StartupControllerTests
{
    /// <summary>
    /// Every status the controller reports, in order; the last one is the outcome each test checks.
    /// </summary>
    readonly List<SetupStatus> _statuses = new();
    /// <summary>
    /// Names of the callbacks that fired, joined with spaces for comparison, such as "start started
    /// tray main splash".
    /// </summary>
    readonly List<string> _calls = new();

    /// <summary>
    /// A null ssg means no ssg was found; an openWindow, when given, replaces both the wizard and
    /// the main window openers, so either path reaches it.
    /// </summary>
    StartupController Controller(Func<Task<DaemonHandles>> start, bool wizardComplete = false, bool licence = false,
        string? ssg = "/opt/ssg/ssg.exe", Action? openWindow = null) => new(
        () => ssg, () => new Dictionary<string, string>(),
        (_, _) => { _calls.Add("start"); return start(); },
        _ => _calls.Add("started"), _statuses.Add, () => wizardComplete, () => _calls.Add("tray"),
        openWindow ?? (() => _calls.Add("wizard")), openWindow ?? (() => _calls.Add("main")), () => _calls.Add("splash"),
        runIntegrations: () => { }, warnIfConsoleSsg: _ => { }, hasValidLicense: () => licence);

    /// <summary>
    /// A daemon start that succeeds at once on port 47821 with null handle parts, which is enough
    /// for paths that never use them.
    /// </summary>
    static Task<DaemonHandles> Adopted() => Task.FromResult(new DaemonHandles(null!, null!, 47821, true));

    /// <summary>
    /// Neither flag set is gated before any call and ends at error/welcome; a licence alone opens
    /// the wizard; a completed wizard alone opens the main window.
    /// </summary>
    [Theory]
    [InlineData(false, false, "")]
    [InlineData(false, true, "start started tray wizard splash")]
    [InlineData(true, false, "start started tray main splash")]
    public async Task GateThenReadyOpensWizardOrMainWindow(bool wizardComplete, bool licence, string calls)
    {
        using var home = new TestHome(ssgOnPath: false);
        await Controller(Adopted, wizardComplete, licence).RunAsync();
        Assert.Equal(calls, string.Join(" ", _calls));
        var last = _statuses.Last();
        // An empty expected sequence marks the gated row.
        if (calls.Length == 0)
            Assert.Equal(("error", "welcome"), (last.Status, last.Stage));
        else
            Assert.Equal("ready", last.Status);
    }

    /// <summary>
    /// The spawn row expects the formatted error's detailed text as the message, not its summary;
    /// the no-ssg row leaves the message unchecked.
    /// </summary>
    [Theory]
    [InlineData("no-ssg", "ssg-not-found", null)]
    [InlineData("spawn", "daemon-spawn-failed", "ssg daemon could not start.\n  reason: gone")]
    [InlineData("stale", "daemon-failed", "stale diagnostic PID=7")]
    [InlineData("licence", "license-required", "A DalvaLin subscription is required to use ssg.")]
    [InlineData("other", "daemon-failed", "No free port")]
    public async Task EachDaemonFailureEndsInItsErrorStatus(string failure, string stage, string? message)
    {
        using var home = new TestHome(ssgOnPath: false);
        // No exception for no-ssg, because the daemon start is never reached when the ssg lookup
        // returns null.
        Exception? thrown = failure switch
        {
            "spawn" => new SpawnFailedException("daemon", new FormattedSpawnError("summary only", "ssg daemon could not start.\n  reason: gone")),
            "stale" => new StaleUnreapableException("daemon", 7, "stale diagnostic PID=7"),
            "licence" => new LicenseRequiredException("https://billing.example/subscribe"),
            "other" => new InvalidOperationException("No free port"),
            _ => null,
        };
        await Controller(() => thrown is null ? Adopted() : Task.FromException<DaemonHandles>(thrown),
            wizardComplete: true, ssg: failure == "no-ssg" ? null : "/opt/ssg/ssg.exe").RunAsync();

        var last = _statuses.Last();
        Assert.Equal(("error", stage), (last.Status, last.Stage));
        if (message is not null) Assert.Equal(message, last.Message);
        Assert.Equal(failure == "licence" ? "https://billing.example/subscribe" : null, last.SubscribeUrl);
        // On a failure only "start" is recorded: no started, tray, window or splash call follows,
        // and the no-ssg row records nothing.
        Assert.Equal(failure == "no-ssg" ? "" : "start", string.Join(" ", _calls));
    }

    /// <summary>
    /// An incomplete wizard needs the licence to pass the gate and reaches the first-run window; a
    /// completed one reaches the dashboard.
    /// </summary>
    [Theory]
    [InlineData(false, "first-run")]
    [InlineData(true, "dashboard")]
    public async Task ThrowingWindowOpenerReportsWindowFailedAndKeepsSplash(bool wizardComplete, string which)
    {
        using var home = new TestHome(ssgOnPath: false);
        await Controller(Adopted, wizardComplete, licence: !wizardComplete, openWindow: () => throw new InvalidOperationException("no webview")).RunAsync();
        var last = _statuses.Last();
        Assert.Equal(("error", "window-failed"), (last.Status, last.Stage));
        // The exception's text follows the fixed sentence after a blank line.
        Assert.StartsWith($"Failed to open the {which} window.\n\nno webview", last.Message);
        Assert.Contains(_statuses, s => s.Status == "ready");
        Assert.DoesNotContain("splash", _calls);
    }
}
