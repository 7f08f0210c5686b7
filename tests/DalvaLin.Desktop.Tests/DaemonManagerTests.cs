/*
 * Exercises DaemonManager in isolation: reaping stale pidfiles and the socket, scanning default
 * ports for a serve to adopt, and the start and health-monitor paths with spawning, clock and
 * probes replaced by hooks. DaemonRespawnPolicy is tested as a pure function of RespawnState and
 * time. PidText writes either the live test host's pid or DeadPid into a pidfile.
 */
using DalvaLin.Desktop.Daemon;

namespace DalvaLin.Desktop.Tests;

public class DaemonManagerTests
{
    // Above Linux's PID_MAX_LIMIT (2^22), so no process can hold it.
    const int DeadPid = 4_999_999;
    /// <summary>
    /// The environment handed to StartAsync and the health monitor carries PATH alone.
    /// </summary>
    static readonly Dictionary<string, string?> Env = new() { ["PATH"] = Environment.GetEnvironmentVariable("PATH") };

    static void Put(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    static string PidText(string pid) => pid == "self" ? Environment.ProcessId.ToString() : DeadPid.ToString();

    /// <summary>
    /// For the daemon, the socket decides. Without a socket the status is Absent, a socket without
    /// a pidfile is an orphan, and otherwise the holder's liveness picks CleanedDead or Live; only
    /// a Live daemon keeps its socket. A serve has no socket, so its pidfile decides, and only a
    /// live serve's pidfile survives.
    /// </summary>
    [Theory]
    [InlineData("daemon", "dead", false, "Absent", false, false)]
    [InlineData("daemon", null, true, "CleanedOrphan", false, false)]
    [InlineData("daemon", "dead", true, "CleanedDead", false, false)]
    [InlineData("daemon", "self", true, "Live", true, false)]
    [InlineData("serve", null, false, "Absent", false, false)]
    [InlineData("serve", "dead", false, "CleanedDead", false, false)]
    [InlineData("serve", "self", false, "Live", false, true)]
    public void ReapClassifiesPidfileAndSocket(string target, string? pid, bool socket, string expected, bool socketLeft, bool pidfileLeft)
    {
        using var home = new TestHome();
        var pidPath = target == "daemon" ? ProcQuery.DaemonPidPath() : DaemonManager.ServePidPath();
        if (pid is not null) Put(pidPath, PidText(pid));
        if (socket) Put(ProcQuery.DaemonSocketPath(), "");
        DaemonManager.ReapResult reap;
        bool pidfileAfter;
        try
        {
            reap = target == "daemon" ? DaemonManager.ReapStaleDaemon() : DaemonManager.ReapStaleServe();
            pidfileAfter = File.Exists(pidPath);
        }
        // TestHome kills a live daemon pidfile's holder: never leave this test host's own pid there.
        finally { File.Delete(pidPath); }
        Assert.Equal(expected, reap.Status.ToString());
        Assert.Equal(socketLeft, File.Exists(ProcQuery.DaemonSocketPath()));
        Assert.Equal(pidfileLeft, pidfileAfter);
    }

    [Fact]
    public async Task ScanAdoptsBundledVersionAndCollectsStalePids()
    {
        using var home = new TestHome();
        using var serve = new FakeServe();
        serve.Json("/healthz", new { status = "ok", version = "1.4.0", pid = DeadPid });
        // Adoption depends on the version alone; the dead pid it reports does not prevent it.
        Assert.Equal(serve.Port, (await DaemonManager.ScanDefaultPortsAsync("1.4.0")).AdoptPort);

        // A mismatched serve is not adopted, and the pid it reports goes into StaleServePids.
        serve.Json("/healthz", new { status = "ok", version = "1.3.9", pid = DeadPid });
        var stale = await DaemonManager.ScanDefaultPortsAsync("1.4.0");
        Assert.Null(stale.AdoptPort);
        Assert.Contains(DeadPid, stale.StaleServePids);

        // Without a pid on /healthz the pidfile's live serve is blamed.
        serve.Json("/healthz", new { status = "ok", version = "1.3.9" });
        Put(DaemonManager.ServePidPath(), Environment.ProcessId.ToString());
        Assert.Contains(Environment.ProcessId, (await DaemonManager.ScanDefaultPortsAsync("1.4.0")).StaleServePids);

        // A mismatched serve on an earlier port is still returned as stale when a later port matches.
        serve.Json("/healthz", new { status = "ok", version = "1.3.9", pid = DeadPid });
        using var later = new FakeServe();
        later.Json("/healthz", new { status = "ok", version = "1.4.0", pid = Environment.ProcessId });
        // The scan goes past a mismatch: serve's DeadPid is stale while later is adopted, and
        // later's pid is not counted as stale.
        var both = await DaemonManager.ScanDefaultPortsAsync("1.4.0");
        Assert.Equal((later.Port, DeadPid), (both.AdoptPort, both.StaleServePids.Single()));
    }

    /// <summary>
    /// Fails the test if called, proving that a path never spawns anything.
    /// </summary>
    static SpawnResult NoSpawn(string path, IEnumerable<string> args, IDictionary<string, string?> env, string? cwd, string label) =>
        throw new Xunit.Sdk.XunitException("unexpected spawn: " + string.Join(" ", args));

    [Fact]
    public async Task StartAdoptsMatchingServeWithoutSpawning()
    {
        using var home = new TestHome();
        using var serve = new FakeServe();
        serve.Json("/healthz", new { status = "ok", version = "1.4.0", pid = DeadPid });
        // The probe returns the serve's version, so StartAsync adopts and never needs to spawn.
        var dm = new DaemonManager { SpawnProcess = NoSpawn, BundledVersionProbe = _ => "1.4.0" };
        var handles = await dm.StartAsync(Path.Combine(TestHome.SsgDir, "ssg.exe"), Env);
        Assert.True(handles.Adopted);
        Assert.Equal(serve.Port, handles.DashboardPort);
        // An adopted serve has no Server handle, but its port is recorded as ActiveDashboardPort,
        // which the health monitor uses to respawn a serve.
        Assert.Null(handles.Server);
        Assert.Equal(serve.Port, dm.ActiveDashboardPort);
    }

    [Fact]
    public async Task BlockingLifecycleMarkerStopsStartBeforeAnyProbeOrSpawn()
    {
        using var home = new TestHome();
        // Every hook after the marker throws if reached, so the exception shows the marker is read
        // first; its state and fail-closed flag carry into the exception.
        var dm = new DaemonManager
        {
            ReadLifecycleMarker = () => new LifecycleMarker.ReadResult(false, "upgrading", false, "ssg is upgrading"),
            BundledVersionProbe = _ => throw new Xunit.Sdk.XunitException("probed"),
            FindFreePort = () => throw new Xunit.Sdk.XunitException("port search"),
            SpawnProcess = NoSpawn,
        };
        var ex = await Assert.ThrowsAsync<LifecycleBlockedException>(() => dm.StartAsync("/opt/ssg/ssg.exe", Env));
        Assert.Equal(("upgrading", false), (ex.State, ex.FailClosed));
    }

    [Fact]
    public void HealthTickRespawnsDeadDaemonAndServeWithBackoffAndCap()
    {
        using var home = new TestHome();
        var spawned = new List<string>();
        var now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Tick advances the captured now, so backoff is measured in simulated seconds. Spawns are
        // only recorded and return no child.
        var dm = new DaemonManager
        {
            Clock = () => now,
            SpawnProcess = (_, args, _, _, _) => { spawned.Add(string.Join(" ", args)); return new SpawnResult(false, null, null); },
        };
        // Rewriting the socket and both pidfiles with DeadPid each tick makes the daemon, and the
        // serve once a port is known, look dead every time.
        void Tick(int afterSeconds)
        {
            now = now.AddSeconds(afterSeconds);
            Put(ProcQuery.DaemonSocketPath(), "");
            Put(ProcQuery.DaemonPidPath(), DeadPid.ToString());
            Put(DaemonManager.ServePidPath(), DeadPid.ToString());
            dm.TickHealthMonitor("/opt/ssg/ssg.exe", Env);
        }

        Tick(0);
        Assert.Equal(new[] { "daemon" }, spawned); // no dashboard port recorded: serve is not guessed
        dm.ActiveDashboardPort = 47825;
        Tick(1);
        Assert.Single(spawned); // inside the 2 s backoff
        // At t=3 the daemon's 2 s backoff has passed, so it is respawned, followed by the serve on
        // the recorded port.
        Tick(2);
        Assert.Equal(new[] { "daemon", "daemon", "serve --port 47825" }, spawned);

        // With ticks 20 s apart every backoff has elapsed. The daemon stops at five spawns, and
        // the crash-loop line is logged once rather than on each capped tick.
        for (int i = 0; i < 5; i++) Tick(20);
        Assert.Equal(5, spawned.Count(s => s == "daemon"));
        Assert.Single(home.Log().Split('\n'), l => l.Contains("eval daemon crash-looped"));
    }

    [Fact]
    public void BenignExitOfRespawnedDaemonIsNotCountedAsCrash()
    {
        using var home = new TestHome();
        // The fake daemon prints the already-listening marker to stderr and exits after a second.
        // That exit counts as benign, so the attempt count returns from 1 to 0.
        var dm = new DaemonManager
        {
            SpawnProcess = (_, _, env, cwd, label) => ProcessRunner.Spawn("/bin/sh",
                new[] { "-c", $"echo '{DaemonManager.OwnedDaemonAlreadyListeningMarker} (PID=1)' >&2; sleep 1" }, env, cwd, label),
        };
        Put(ProcQuery.DaemonSocketPath(), "");
        Put(ProcQuery.DaemonPidPath(), DeadPid.ToString());
        dm.TickHealthMonitor("/opt/ssg/ssg.exe", Env);
        Assert.Equal(1, dm.RespawnState.AttemptCount);
        Wait.Until(() => dm.RespawnState.AttemptCount == 0, 10_000, "respawn attempt rolled back");
    }

    [Fact]
    public void RespawnPolicyBacksOffCapsAndStartsOverAfterTheWindow()
    {
        // Attempts at 0, 2, 6, 14 and 30 s each follow a doubled gap of 2, 4, 8 and 16 s. The
        // death at 100 s exceeds the five-attempt cap and sets MaxAttemptsSurfaced. Only at 300 s
        // after the first attempt does the state start over, so 299 s is still capped and 300 s
        // gives AttemptCount 1.
        var t0 = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var state = RespawnState.Initial;
        RespawnAction Dead(double seconds)
        {
            var d = DaemonRespawnPolicy.Evaluate(state, declaredDead: true, operatorStopRequested: false, t0.AddSeconds(seconds));
            state = d.NextState;
            return d.Action;
        }

        Assert.Equal(RespawnAction.RespawnNow, Dead(0));
        Assert.Equal(RespawnAction.WaitBackoff, Dead(1.9));
        Assert.Equal(RespawnAction.RespawnNow, Dead(2));
        Assert.Equal(RespawnAction.WaitBackoff, Dead(5.9)); // 4 s after the second attempt
        Assert.Equal(new[] { RespawnAction.RespawnNow, RespawnAction.RespawnNow, RespawnAction.RespawnNow }, new[] { Dead(6), Dead(14), Dead(30) });
        Assert.Equal(RespawnAction.MaxAttemptsExceeded, Dead(100));
        Assert.True(state.MaxAttemptsSurfaced);
        Assert.Equal(RespawnAction.MaxAttemptsExceeded, Dead(299));
        Assert.Equal(RespawnAction.RespawnNow, Dead(300));
        Assert.Equal((1, false), (state.AttemptCount, state.MaxAttemptsSurfaced));
    }

    /// <summary>
    /// An operator stop suppresses even a dead component, and a live one needs nothing; both return
    /// the same state instance unchanged.
    /// </summary>
    [Theory]
    [InlineData(true, true, "Suppressed")]
    [InlineData(false, false, "NoAction")]
    public void RespawnPolicyHonoursOperatorStopAndLiveComponent(bool operatorStop, bool dead, string action)
    {
        var state = new RespawnState(3, DateTime.UtcNow, DateTime.UtcNow.AddMinutes(-1), false);
        var d = DaemonRespawnPolicy.Evaluate(state, dead, operatorStop, DateTime.UtcNow);
        Assert.Equal(action, d.Action.ToString());
        Assert.Same(state, d.NextState);
    }
}
