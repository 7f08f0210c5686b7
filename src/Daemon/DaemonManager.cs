using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Ui;

namespace DalvaLin.Desktop.Daemon;

/// <summary>
/// Spawns and supervises `ssg daemon` + `ssg serve`.
/// </summary>
public sealed class DaemonManager
{
    /// <summary>
    /// Port list comes from PortProbe so the scan and the free-port search cover the same set; the
    /// "No free port" message prints this list.
    /// </summary>
    private static readonly int[] DefaultPorts = PortProbe.DefaultPorts;
    /// <summary>
    /// One shared client for every loopback probe. Redirects are off so a probe never follows a
    /// listener somewhere else. The short pooled lifetime keeps a reused connection from outliving
    /// a restarted serve.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromSeconds(2),
    })
    {
        // The client-wide timeout is disabled. Each probe bounds itself with its own
        // CancellationTokenSource instead, so callers can pick per-call limits such as 1.5 s, 2 s
        // or 3 s.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    // Polls the dashboard up to 150 times at intervalMs=200 +
    // pingTimeoutMs=250 per attempt.
    internal const int SpawnReadyAttempts = 150;
    /// <summary>
    /// Readiness wait for a freshly spawned serve. Worst case is 150 attempts × (200 ms + 250 ms) ≈
    /// 67 s, though the failure text still says ~30s.
    /// </summary>
    internal Func<int, Task<bool>> WaitForPort;

    /// <summary>
    /// Stderr text of a respawned daemon that lost the race to an owned
    /// daemon already serving eval; such an exit is not counted as a crash.
    /// </summary>
    internal const string OwnedDaemonAlreadyListeningMarker = "an owned daemon is already listening";

    /// <summary>
    /// Owned by StartHealthMonitor and StopHealthMonitor; replacing it cancels the previous loop.
    /// </summary>
    private CancellationTokenSource? _healthMonitorCts;
    /// <summary>
    /// Volatile because StopHealthMonitor writes it from the UI side while the monitor loop reads
    /// it on a pool thread.
    /// </summary>
    private volatile bool _operatorStopRequested;

    /// <summary>
    /// Per-component (daemon / serve) auto-respawn state. Each crash-detection
    /// decision goes through <see cref="DaemonRespawnPolicy.Evaluate"/>. A
    /// component that crash-loops past the cap is logged once and stops
    /// auto-spawning until it recovers or the app is restarted.
    /// </summary>
    internal RespawnState RespawnState { get; private set; } = RespawnState.Initial;
    /// <summary>Guards RespawnState between the health tick and a respawned daemon's Exited handler.</summary>
    private readonly object _respawnGate = new();
    /// <summary>
    /// Separate from RespawnState so daemon crashes and serve crashes each count against their own
    /// cap.
    /// </summary>
    internal RespawnState ServeRespawnState { get; private set; } = RespawnState.Initial;

    /// <summary>
    /// Swappable spawn hook, mirroring <see cref="WaitForPort"/>: the
    /// auto-respawn path spawns exactly like <see cref="StartAsync"/> and
    /// tests substitute a recorder. Production wires the real
    /// <see cref="ProcessRunner.Spawn"/>.
    /// </summary>
    internal Func<string, IEnumerable<string>, IDictionary<string, string?>, string?, string, SpawnResult> SpawnProcess = ProcessRunner.Spawn;
    /// <summary>
    /// Returns false when the child could not be tied to the Job Object. Callers only log that;
    /// they don't fail the spawn.
    /// </summary>
    internal Func<int?, bool> SuperviseChild = JobObject.SuperviseChild;

    /// <summary>
    /// Swappable seams for the test harness — the real implementations touch
    /// the live machine's ports and the bundled ssg version, which on a
    /// machine with a real install running could make tests adopt an
    /// unrelated, version-matching ssg serve. Production always wires the
    /// real implementations.
    /// </summary>
    internal Func<Task<int?>> FindFreePort = PortProbe.FindFreePortAsync;
    /// <summary>
    /// Yields null when the bundled version can't be read. The scan then never finds an adoptable
    /// port, and every open port's serve is treated as stale.
    /// </summary>
    internal Func<string?, string?> BundledVersionProbe = SsgPath.BundledSsgVersion;

    /// <summary>
    /// Swappable lifecycle-marker accessor, so a test can substitute a fixed
    /// marker result without real state files on disk — production wires
    /// <see cref="LifecycleMarker.ReadForAdoptSpawn"/>.
    /// </summary>
    internal Func<LifecycleMarker.ReadResult> ReadLifecycleMarker = LifecycleMarker.ReadForAdoptSpawn;

    /// <summary>
    /// Swappable clock — the auto-respawn test fast-forwards the 5-minute
    /// window, and an injectable "now" makes that pure state-machine test
    /// instant and deterministic. Production uses the wall clock.
    /// </summary>
    internal Func<DateTime> Clock = () => DateTime.UtcNow;
    /// <summary>
    /// Ten seconds between health ticks. Tests shrink this or call TickHealthMonitor directly.
    /// </summary>
    internal int HealthMonitorIntervalMs = 10_000;

    /// <summary>Children the health monitor respawned; <see cref="Stop"/> kills them, adopted handles or not.</summary>
    private readonly List<Process> _respawned = new();

    /// <summary>Port the app last stamped its own ssg serve onto; used as the respawn target.</summary>
    internal int? ActiveDashboardPort { get; set; }

    /// <summary>
    /// WaitForPort is assigned here rather than inline so it can use the instance's
    /// SpawnReadyAttempts-based arguments and still be swapped by tests.
    /// </summary>
    public DaemonManager()
    {
        WaitForPort = port => PortProbe.WaitForPortAsync(port, SpawnReadyAttempts, 200, 250);
    }

    private static string DalvalinHome() => Paths.DalvalinHome();

    /// <summary>
    /// Serve pidfile under the DalvaLin home; the reap, adopt and force-respawn paths all read or
    /// delete it.
    /// </summary>
    internal static string ServePidPath() => Path.Combine(DalvalinHome(), "servd.pid");

    private static void LogLine(string line) => Logging.Log(line);

    /// <summary>
    /// Any IO or permission error is swallowed, so callers can unlink freely on every cleanup path.
    /// </summary>
    internal static void UnlinkIfExists(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Best effort.
        }
    }

    internal static string? BundledSsgVersion(string? ssgPath) => SsgPath.BundledSsgVersion(ssgPath);

    /// <summary>
    /// Order matters: marker gate, port scan, adopt-or-reap serve, reap stale daemon and serve,
    /// spawn daemon if none is live, then spawn and await serve. Throws LifecycleBlockedException,
    /// StaleUnreapableException, SpawnFailedException, LicenseRequiredException or
    /// InvalidOperationException.
    /// </summary>
    public async Task<DaemonHandles> StartAsync(string ssgPath, IDictionary<string, string?> env, bool forceRespawn = false)
    {
        // The lifecycle marker may forbid adopting or spawning altogether.
        var marker = ReadLifecycleMarker();
        // This check runs before any probe, so a blocked state never kills or starts anything.
        if (!marker.MayAdoptOrSpawn)
        {
            Logging.Log(
                $"lifecycle marker blocks adopt/spawn (state={marker.State ?? "unreadable"}, " +
                $"failClosed={marker.FailClosed}): {marker.Message}");
            throw new LifecycleBlockedException(marker.State, marker.FailClosed, marker.Message);
        }

        // One-pass version+cohort discovery (single JSON probe per
        // attempted port — see ScanDefaultPortsAsync).
        var bundledVersion = BundledVersionProbe(ssgPath);
        // A single scan feeds both decisions below: the adoptable port, and the stale PIDs to
        // reap.
        var scan = await ScanDefaultPortsAsync(bundledVersion).ConfigureAwait(false);

        // Adoption is skipped entirely when forceRespawn is set; that case is handled by the next
        // block.
        if (!forceRespawn && scan.AdoptPort is { } adoptPortDirect)
        {
            // Before adopting, probe whether the running serve reports the
            // user's current entitlement. If it reports unlicensed while a
            // valid ~/.dalvalin/license.jwt is on disk, reap it and fall
            // through to the cold-spawn path, which reads the current token.
            var adoptedPort = adoptPortDirect;
            // This probe fails open. A timeout counts as healthy, so only an explicit
            // non-"healthy" answer can trigger the reap.
            var adoptedLicenseHealthy = await ProbeLicenseHealthyAsync(adoptedPort).ConfigureAwait(false);
            // Both conditions are required. An unlicensed serve with no valid token on disk is
            // still adopted, because respawning would not change its entitlement.
            if (!adoptedLicenseHealthy && HasValidLicenseJwt())
            {
                Logging.Log(
                    $"adopted serve on :{adoptedPort} reports unlicensed but a valid " +
                    $"license.jwt exists — reaping adopted serve and respawning with new entitlement");
                // The kill goes by the pidfile PID, not the PID the serve reported on /healthz. If
                // the pidfile is missing or dead, nothing is killed here, and the old serve may
                // still hold the port when the new spawn picks one.
                if (ReadServePidIfAlive() is { } adoptPid)
                {
                    try { KillPid(adoptPid); }
                    catch (Exception ex)
                    { Logging.Log($"reap adopted unlicensed serve PID={adoptPid}: {ex.Message}"); }
                }

                // The pidfile is removed even when the kill failed, so ReapStaleServe below
                // doesn't see it as Live and skip the spawn.
                UnlinkIfExists(ServePidPath());
                // The short pause gives the killed process time to release its port before
                // FindFreePort runs.
                await Task.Delay(600).ConfigureAwait(false);
                // Fall through to cold-spawn below.
            }
            else
            {
                Logging.Log($"adopted existing ssg serve (v{bundledVersion}) on :{adoptedPort}");
                // Recorded so the health monitor can respawn serve on this same port later.
                ActiveDashboardPort = adoptedPort;
                Telemetry.Shared.Emit(TelemetryEvent.DaemonAdopted, ok: true);
                // The returned handles carry no Process objects, so Stop leaves an adopted serve
                // running.
                return new DaemonHandles(null, null, adoptedPort, Adopted: true);
            }
        }

        // forceRespawn: the caller needs a fresh serve (e.g. after a new
        // license.jwt was written), so any same-version serve is reaped
        // unconditionally.
        if (forceRespawn && scan.AdoptPort is { } forceRespawnPort)
        {
            // Same kill-by-pidfile approach as the unlicensed-adopt path above.
            Logging.Log($"forceRespawn: reaping same-version serve on :{scan.AdoptPort} " +
                        $"so fresh spawn reads updated license.jwt");
            if (ReadServePidIfAlive() is { } forcePid)
            {
                try { KillPid(forcePid); }
                catch (Exception ex)
                { Logging.Log($"forceRespawn: reap serve PID={forcePid}: {ex.Message}"); }
            }

            UnlinkIfExists(ServePidPath());
            await Task.Delay(600).ConfigureAwait(false);
        }

        // Reap any version-mismatched stale serve so we don't load an
        // out-of-date ssg into our window.
        if (scan.StaleServePids.Count > 0)
        {
            // Stale PIDs come from each serve's own /healthz pid, or from the pidfile when the
            // probe gave none.
            Logging.Log($"found stale ssg serve(s) {string.Join(", ", scan.StaleServePids)} " +
                        $"not matching bundled v{bundledVersion ?? "?"} — reaping");
            // This also kills the daemon recorded in the daemon pidfile and clears its socket, so
            // the daemon reap below normally finds nothing.
            ReapStaleCohort(scan.StaleServePids);
            // Like the other 600 ms pauses, this lets killed processes free their ports and
            // sockets before the next step.
            await Task.Delay(600).ConfigureAwait(false);
        }

        // Decide whether to adopt or spawn the daemon. A stale socket left
        // by a crashed daemon is reaped first.
        var daemonReap = ReapStaleDaemon();
        // Every outcome is logged, including Live and Absent, so startup decisions can be traced.
        Logging.Log($"reap daemon: {ReapStatusText(daemonReap.Status)} — {daemonReap.Detail}");
        // Blocked means the daemon can't be killed from this process. The user gets manual
        // recovery steps instead of a second daemon.
        if (daemonReap.Status == ReapStatus.Blocked)
        {
            // The PID is parsed back out of the "PID=n" text in Detail. It is null if that text
            // has no PID.
            throw new StaleUnreapableException(
                "daemon", PidFromDetail(daemonReap.Detail), BuildDaemonRecoveryText(daemonReap.Detail));
        }

        // Reap any surviving ssg serve left behind by a prior crash.
        var serveReap = ReapStaleServe();
        Logging.Log($"reap serve: {ReapStatusText(serveReap.Status)} — {serveReap.Detail}");
        if (serveReap.Status == ReapStatus.Blocked)
        {
            // A blocked serve is also fatal: a second serve could not be tracked or stopped by
            // this app.
            throw new StaleUnreapableException("serve", PidFromDetail(serveReap.Detail), BuildServeRecoveryText(serveReap.Detail));
        }

        // cwd for spawned servers.
        var spawnCwd = DalvalinHome();
        // If the directory can't be created, the children are spawned with a null cwd, left to
        // ProcessRunner's default, rather than failing startup.
        try { Directory.CreateDirectory(spawnCwd); }
        catch (Exception ex)
        {
            Logging.Log($"warning: could not create spawn cwd {spawnCwd}: {ex.Message} — falling back to null");
            spawnCwd = null;
        }

        Process? daemon = null;
        // A Live daemon is reused, not respawned; the returned handles then hold a null Daemon, so
        // Stop won't kill it.
        if (daemonReap.Status != ReapStatus.Live)
        {
            var daemonResult = SpawnProcess(ssgPath, new[] { "daemon" }, env, spawnCwd, "ssg daemon");
            if (!daemonResult.Ok || daemonResult.Child is null)
            {
                // A fallback error is used when the spawner reports failure without one.
                var err = daemonResult.Error ?? new FormattedSpawnError("ssg daemon failed", "ssg daemon spawn failed");
                Logging.Log($"ssg daemon spawn failed:\n{err.Detail}");
                throw new SpawnFailedException("daemon", err);
            }

            daemon = daemonResult.Child;
            if (!SuperviseChild(daemon.Id))
            {
                Logging.Log($"warning: ssg daemon PID={daemon.Id} not assigned to the Windows Job Object — " +
                            "a desktop crash may orphan it (graceful quit still reaps)");
            }
            // Started without a stderr tail, because only the serve's early stderr feeds the
            // startup error dialog.
            PipeChildOutput(daemon, "daemon");
        }

        // Spawn serve.
        var port = await FindFreePort().ConfigureAwait(false);
        // Any daemon spawned in this call is killed on every failure path below, so none is left
        // behind.
        if (port is null)
        {
            KillQuietly(daemon);
            var portMsg = "No free port for ssg serve in " + string.Join(", ", DefaultPorts);
            Logging.Log(portMsg);
            throw new InvalidOperationException(portMsg);
        }

        // Port is formatted invariantly so the argument is plain digits on any culture.
        var serveResult = SpawnProcess(ssgPath, new[] { "serve", "--port", port.Value.ToString(CultureInfo.InvariantCulture) }, env, spawnCwd, "ssg serve");
        if (!serveResult.Ok || serveResult.Child is null)
        {
            KillQuietly(daemon);
            var serveErr = serveResult.Error ?? new FormattedSpawnError("ssg serve failed", "ssg serve spawn failed");
            Logging.Log($"ssg serve spawn failed:\n{serveErr.Detail}");
            throw new SpawnFailedException("serve", serveErr);
        }
        var server = serveResult.Child;
        if (!SuperviseChild(server.Id))
        {
            Logging.Log($"warning: ssg serve PID={server.Id} not assigned to the Windows Job Object — " +
                        "a desktop crash may orphan it (graceful quit still reaps)");
        }

        // Pipe server stderr so we can surface a real error to the dialog if
        // the server fails to bind.
        var serveStderr = new List<string>();
        // This must be wired before the wait, so bind errors printed during startup are captured.
        PipeChildOutput(server, "serve", serveStderr);

        // Poll the port directly.
        if (!await WaitForPort(port.Value).ConfigureAwait(false))
        {
            // Exit state is read before the kill; otherwise a serve killed here would look like
            // one that exited on its own.
            KillQuietly(daemon);
            bool hasExited;
            int? exitCode = null;
            try
            {
                hasExited = server.HasExited;
                if (hasExited) exitCode = server.ExitCode;
            }
            catch { hasExited = false; }
            try { if (!server.HasExited) server.Kill(); } catch { }

            string lastStderr;
            // The stderr callback adds to the list on another thread, so reads take the same lock.
            // Only the last 10 lines are kept.
            lock (serveStderr) lastStderr = serveStderr.Count == 0
                ? "<no stderr captured>"
                : string.Join("\n  ", serveStderr);

            // Used only in the message text; it doesn't drive the real wait above.
            var attempts = 30;
            var diagnosis = hasExited
                ? $" - ssg serve exited (code={exitCode?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}) " +
                  "before binding. last serve stderr:\n  " + lastStderr
                : $" - serve stayed alive but :{port} never answered /healthz within ~{attempts}s " +
                  "(the listener never bound)" +
                  (daemonReap.Status == ReapStatus.Live ? " (an adopted live daemon may be unhealthy)" : "");

            // Special-case the Pro license gate message so the dialog can
            // surface Subscribe / Enter Key.
            string? upgradeUrl = null;
            lock (serveStderr)
            {
                foreach (var line in serveStderr)
                {
                    if (line.IndexOf("Pro license required", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    var idx = line.IndexOf("https://", StringComparison.OrdinalIgnoreCase);
                    upgradeUrl = idx >= 0
                        ? line.Substring(idx).Trim()
                        : "https://billing.example/start-checkout";
                    break;
                }
            }
            // The license case throws its own type so the caller can show upgrade actions instead
            // of a generic error.
            if (upgradeUrl is not null)
                throw new LicenseRequiredException(upgradeUrl);

            var detail = $"ssg serve did not become ready on :{port}{diagnosis}";
            Logging.Log(detail);
            throw new InvalidOperationException(detail);
        }

        Logging.Log($"spawned ssg {(daemon is not null ? "daemon + " : "")}serve on :{port}{(daemon is null ? " (adopted live daemon)" : "")}");

        ActiveDashboardPort = port.Value;
        Telemetry.Shared.Emit(TelemetryEvent.DaemonSpawned, ok: true);
        // Adopted is false, so Stop will kill both children. Daemon is null when a live daemon was
        // reused.
        return new DaemonHandles(daemon, server, port.Value, false);
    }

    /// <summary>
    /// GET /healthz expecting 200 {status:ok, version, pid}.
    /// </summary>
    internal static async Task<ServeInfo?> ProbeServeAsync(int port, int timeoutMs = 1_500)
    {
        // Bounds both the send and the body read, and so the whole probe, to timeoutMs.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/healthz");
            // Carry the local bearer credential when one exists.
            var token = TokenReader.ReadToken();
            if (!string.IsNullOrEmpty(token))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            // Connection: close stops a keep-alive socket to a serve that may soon be killed from
            // staying in the pool.
            req.Headers.ConnectionClose = true;

            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
            // Any non-2xx, parse error, timeout or non-object body gives null. The scan then falls
            // back to the pidfile PID and never adopts.
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

            string? version = null;
            int? pid = null;
            if (doc.RootElement.TryGetProperty("version", out var vEl) && vEl.ValueKind == JsonValueKind.String)
                version = vEl.GetString();
            // The pid is taken only when it is a JSON number that fits in Int32; otherwise it
            // stays null.
            if (doc.RootElement.TryGetProperty("pid", out var pidEl) && pidEl.ValueKind == JsonValueKind.Number && pidEl.TryGetInt32(out var pidVal))
                pid = pidVal;
            return new ServeInfo(version, pid);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Live-probes the adopted serve's own <c>/api/json/license</c> to see
    /// whether it currently reports the user as licensed (bounded by
    /// <paramref name="timeoutMs"/>, default 2 s).
    /// </summary>
    /// <remarks>
    /// A non-success status or a non-object body reads as not licensed; a
    /// probe exception or timeout returns <c>true</c>, so a transient
    /// failure never starts reaping a working daemon.
    /// </remarks>
    internal static async Task<bool> ProbeLicenseHealthyAsync(
        int port, int timeoutMs = 2000)
    {
        // Same per-call timeout pattern as ProbeServeAsync.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            var token = TokenReader.ReadToken();
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/api/json/license");
            if (!string.IsNullOrEmpty(token))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return false;
            var body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            // Only the exact, case-sensitive status "healthy" counts as licensed.
            return doc.RootElement.TryGetProperty("status", out var statusEl)
                && statusEl.ValueKind == JsonValueKind.String
                && statusEl.GetString() == "healthy";
        }
        catch
        {
            return true; // fail open — see remarks above
        }
    }

    /// <summary>
    /// The second half of the adopt-path gate — a token-textually-valid
    /// <c>~/.dalvalin/license.jwt</c> on disk at all, independent of
    /// whether the already-adopted daemon agrees. Uses the shared
    /// <see cref="LicenseJwtDecoder.HasValidEntitlement"/>.
    /// </summary>
    internal static bool HasValidLicenseJwt()
    {
        // Any read or decode exception counts as no valid license, so the adopted serve is kept.
        try
        {
            var licensePath = Path.Combine(Paths.DalvalinHome(), "license.jwt");
            if (!File.Exists(licensePath)) return false;
            // Whitespace is trimmed so a trailing newline in the file doesn't break decoding.
            var raw = File.ReadAllText(licensePath).Trim();
            return LicenseJwtDecoder.HasValidEntitlement(raw);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Probe the eval daemon's <c>GET /api/health</c> for the
    /// <c>updateAvailable</c>/<c>latestVersion</c> fields. Never throws: any
    /// error, non-2xx, missing field, or parse failure reads as "no update
    /// available".
    /// </summary>
    internal static async Task<SsgUpdateProbe> ProbeSsgUpdateAsync(int port, int timeoutMs = 3000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            var token = TokenReader.ReadToken();
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/api/health");
            if (!string.IsNullOrEmpty(token))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return new SsgUpdateProbe(false, null);
            var body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return new SsgUpdateProbe(false, null);

            // Only a JSON true counts; a string "true" or a number reads as no update.
            var available = doc.RootElement.TryGetProperty("updateAvailable", out var availEl)
                && availEl.ValueKind == JsonValueKind.True;
            string? latest = doc.RootElement.TryGetProperty("latestVersion", out var latestEl)
                && latestEl.ValueKind == JsonValueKind.String ? latestEl.GetString() : null;
            return new SsgUpdateProbe(available, latest);
        }
        catch
        {
            return new SsgUpdateProbe(false, null);
        }
    }

    /// <summary>
    /// Live read of the eval daemon's <c>configGuard</c> embed on
    /// <c>GET /api/health</c>. Never throws: any HTTP/parse error or
    /// absent/mistyped <c>configGuard</c> embed reads as an all-zero
    /// inactive snapshot.
    /// </summary>
    internal static async Task<ProtectionStatus> ProbeConfigGuardHealthAsync(int port, int timeoutMs = 3000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            var token = TokenReader.ReadToken();
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/api/health");
            if (!string.IsNullOrEmpty(token))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
            // The all-default result has Present = false, so callers can tell "no data" apart
            // from "protection off".
            if (!res.IsSuccessStatusCode)
                return new ProtectionStatus(false, false, "", 0, 0, 0, 0);
            var body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("configGuard", out var guard)
                || guard.ValueKind != JsonValueKind.Object)
            {
                return new ProtectionStatus(false, false, "", 0, 0, 0, 0);
            }

            // These helpers default missing or mistyped fields to false, 0 or "". A present but
            // malformed guard still gives Present = true.
            static bool GetBool(string key, ref JsonElement g)
                => g.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.True;
            // Numbers that don't fit in Int32 also read as 0.
            static int GetInt(string key, ref JsonElement g)
                => g.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Number
                   && el.TryGetInt32(out var v) ? v : 0;
            static long GetLong(string key, ref JsonElement g)
                => g.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Number
                   && el.TryGetInt64(out var v) ? v : 0;
            static string GetString(string key, ref JsonElement g)
                => g.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
                   ? el.GetString() ?? "" : "";

            // Present is true only once the configGuard object exists, even if every field
            // inside defaulted.
            return new ProtectionStatus(
                Present: true,
                Enabled: GetBool("protectionEnabled", ref guard),
                Status: GetString("status", ref guard),
                ProtectedFileCount: GetInt("protectedFileCount", ref guard),
                DriftOpenCount: GetInt("driftOpenCount", ref guard),
                DriftCriticalOpen: GetInt("driftCriticalOpen", ref guard),
                LastEventAt: GetLong("lastEventAt", ref guard));
        }
        catch
        {
            return new ProtectionStatus(false, false, "", 0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Live read of the eval daemon's <c>memoryGuard</c> embed on the
    /// same <c>GET /api/health</c> probe as <see cref="ProbeConfigGuardHealthAsync"/>
    /// — mirrors its probe-never-throws/inactive-default contract exactly.
    /// </summary>
    internal static async Task<MemoryProtectionStatus> ProbeMemoryGuardHealthAsync(int port, int timeoutMs = 3000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            var token = TokenReader.ReadToken();
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/api/health");
            if (!string.IsNullOrEmpty(token))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                return new MemoryProtectionStatus(false, false, "", 0, 0, 0, 0);
            var body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            // Same rules as the configGuard probe, but the fields are read from the memoryGuard
            // object.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("memoryGuard", out var guard)
                || guard.ValueKind != JsonValueKind.Object)
            {
                return new MemoryProtectionStatus(false, false, "", 0, 0, 0, 0);
            }

            static bool GetBool(string key, ref JsonElement g)
                => g.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.True;
            static int GetInt(string key, ref JsonElement g)
                => g.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Number
                   && el.TryGetInt32(out var v) ? v : 0;
            static long GetLong(string key, ref JsonElement g)
                => g.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Number
                   && el.TryGetInt64(out var v) ? v : 0;
            static string GetString(string key, ref JsonElement g)
                => g.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
                   ? el.GetString() ?? "" : "";

            return new MemoryProtectionStatus(
                Present: true,
                Enabled: GetBool("protectionEnabled", ref guard),
                Status: GetString("status", ref guard),
                ProtectedFileCount: GetInt("protectedFileCount", ref guard),
                DriftOpenCount: GetInt("driftOpenCount", ref guard),
                DriftCriticalOpen: GetInt("driftCriticalOpen", ref guard),
                LastEventAt: GetLong("lastEventAt", ref guard));
        }
        catch
        {
            return new MemoryProtectionStatus(false, false, "", 0, 0, 0, 0);
        }
    }

    /// <summary>Reads the serve PID file and returns the PID only if the process is alive.</summary>
    internal static int? ReadServePidIfAlive()
    {
        // Any liveness other than Alive, including Unsignalable, yields null.
        var (liveness, pid) = ProcQuery.CheckPidLiveness(ServePidPath());
        return liveness == ProcQuery.Liveness.Alive ? pid : null;
    }

    /// <summary>
    /// Resolve the live `ssg serve` PID from the pidfile.
    /// </summary>
    internal static int? CurrentServePid() => ReadServePidIfAlive();

    // ── Port/probe scan ────────────────────────────────────────────────────

    /// <summary>
    /// One pass over the default ports: per open port, exactly one
    /// <c>/healthz</c> probe, reused for both its version and its cohort PID.
    /// The first port whose full version matches the bundled version is
    /// returned for adoption; version-mismatched serves collected along the
    /// way are returned as stale.
    /// </summary>
    internal static async Task<ScanResult> ScanDefaultPortsAsync(string? bundledVersion)
    {
        // A set, so a PID reported by more than one port, or repeated from the pidfile fallback,
        // is reaped once.
        var stale = new HashSet<int>();
        foreach (var port in DefaultPorts)
        {
            // A quick 250 ms TCP check first, so closed ports skip the 1.5 s HTTP probe.
            if (!await PortProbe.ProbePortAsync(port, 250).ConfigureAwait(false)) continue;

            // Compare the full version string, not a major.minor prefix.
            var info = await ProbeServeAsync(port).ConfigureAwait(false);
            if (info is not null
                && bundledVersion is not null
                && info.Value.Version == bundledVersion)
            {
                // On the first match the scan stops and returns the mismatched serves collected on
                // earlier ports as stale.
                return new ScanResult(port, stale.ToArray());
            }

            // When the probe gave no PID, the pidfile's live serve is blamed for this port. That
            // may not be the process actually on the port.
            var cohortPid = info?.Pid ?? ReadServePidIfAlive();
            if (cohortPid is { } sp) stale.Add(sp);
        }

        return new ScanResult(null, stale.ToArray());
    }

    /// <summary>
    /// Reap stale version-mismatched ssg serves AND the eval daemon they were
    /// paired with — without this, killing a stale serve would leave its eval
    /// daemon running.
    /// </summary>
    internal static void ReapStaleCohort(IReadOnlyList<int> staleServePids)
    {
        // Each kill is tried on its own, so one failure doesn't stop the rest.
        foreach (var pid in staleServePids)
        {
            try { KillPid(pid); Logging.Log($"reaped version-mismatched ssg serve PID={pid}"); }
            catch (Exception ex) { Logging.Log($"could not reap stale serve PID={pid}: {ex.Message}"); }
        }

        UnlinkIfExists(ServePidPath());
        // The daemon is found through its pidfile, not through the serve; whichever daemon the
        // pidfile names is killed.
        var (daemonLiveness, daemonPid) = ProcQuery.CheckPidLiveness(ProcQuery.DaemonPidPath());
        if (daemonLiveness == ProcQuery.Liveness.Alive && daemonPid is { } dp)
        {
            try { KillPid(dp); Logging.Log($"reaped stale eval daemon PID={dp} (paired with mismatched serve)"); }
            catch (Exception ex) { Logging.Log($"could not reap stale daemon PID={dp}: {ex.Message}"); }
        }

        // The socket and pidfile are removed even if the kill failed.
        UnlinkIfExists(ProcQuery.DaemonSocketPath());
        UnlinkIfExists(ProcQuery.DaemonPidPath());
    }

    internal static void KillPid(int pid)
    {
        // Throws if the PID no longer exists or can't be opened; callers catch and log it.
        using var p = Process.GetProcessById(pid);
        p.Kill();
    }

    /// <summary>
    /// Null-tolerant, and ignores races with a process that has already exited.
    /// </summary>
    private static void KillQuietly(Process? process)
    {
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill();
        }
        catch
        {
            // Already gone.
        }
    }

    // ── Reap ────────────────────────────────────────────────────────────────

    internal readonly record struct ReapResult(ReapStatus Status, string Detail);

    /// <summary>
    /// Reap / classify a stale eval-daemon socket; see
    /// <see cref="ProcQuery"/> for the liveness probe.
    /// </summary>
    internal static ReapResult ReapStaleDaemon()
    {
        var sockPath = ProcQuery.DaemonSocketPath();
        var pidPath = ProcQuery.DaemonPidPath();

        // Both paths are passed in; the DaemonSocketLikelyExists check decides whether there is
        // anything to classify.
        if (!ProcQuery.DaemonSocketLikelyExists(sockPath, pidPath))
        {
            // Drop an orphan pidfile with no socket.
            if (File.Exists(pidPath)) UnlinkIfExists(pidPath);
            return new ReapResult(ReapStatus.Absent, "no stale socket");
        }

        // Only the Dead and NoPid outcomes count as crashes for the health monitor; Live, Blocked
        // and Absent do not.
        var (liveness, pid) = ProcQuery.CheckPidLiveness(pidPath);
        switch (liveness)
        {
            case ProcQuery.Liveness.NoPid:
                // Socket exists but no pidfile — orphan.
                UnlinkIfExists(sockPath);
                return new ReapResult(ReapStatus.CleanedOrphan, "orphan socket at " + sockPath);

            case ProcQuery.Liveness.Dead:
                UnlinkIfExists(sockPath);
                UnlinkIfExists(pidPath);
                return new ReapResult(ReapStatus.CleanedDead, $"reaped dead daemon PID={pid}");

            // Every Alive branch returns Live, even when the pidfile was dropped. The caller then
            // skips spawning a daemon because the socket is still there.
            case ProcQuery.Liveness.Alive:
                // A pidfile that looks reused is dropped, but the live holder
                // and the socket are left alone.
                if (pid is { } holder && ProcQuery.PidFileHolderReused(pidPath, holder))
                {
                    UnlinkIfExists(pidPath);
                    return new ReapResult(ReapStatus.Live,
                        $"pidfile-reused signal for PID={pid}, but the holder is alive — " +
                        "leaving socket intact (dropped only the stale pidfile)");
                }

                // A PID can be recycled into an unrelated process: if its
                // cmdline can be read and doesn't look like `ssg daemon`, the
                // pidfile is dropped. No cmdline access is never grounds to
                // touch anything.
                var cmdline = pid is { } p ? ProcQuery.ProcessCmdline(p) : null;
                if (cmdline is not null && !ProcQuery.IsSsgDaemonCmdline(cmdline))
                {
                    UnlinkIfExists(pidPath);
                    return new ReapResult(ReapStatus.Live,
                        $"PID={pid} is alive with a non-daemon cmdline — leaving socket " +
                        "intact (dropped only the stale pidfile); a cmdline query failure " +
                        "is not proof of anything either way, so this only fires when the " +
                        "cmdline was actually read");
                }

                return new ReapResult(ReapStatus.Live, $"live daemon PID={pid}");

            // Unsignalable always ends Blocked, which aborts startup. Dropping a reused pidfile
            // doesn't change that.
            case ProcQuery.Liveness.Unsignalable:
                if (pid is { } blocked && ProcQuery.PidFileHolderReused(pidPath, blocked))
                {
                    UnlinkIfExists(pidPath);
                    return new ReapResult(ReapStatus.Blocked,
                        $"daemon PID={pid} pidfile looks reused, but the unsignalable holder is " +
                        "alive — leaving socket intact (dropped only the stale pidfile; likely " +
                        "launched with different elevation)");
                }

                return new ReapResult(ReapStatus.Blocked,
                    $"daemon PID={pid} is alive but not signalable from this process " +
                    "(likely launched with different elevation)");

            // Unknown liveness values are treated like no daemon at all.
            default:
                return new ReapResult(ReapStatus.Absent, "no stale socket");
        }
    }

    /// <summary>
    /// Reap / classify a stale <c>ssg serve</c> based on
    /// <c>~/.dalvalin/servd.pid</c>. The serve is a loopback HTTP listener
    /// with no socket file to outlive its PID.
    /// </summary>
    internal static ReapResult ReapStaleServe()
    {
        // Unlike the daemon reap, there is no socket to check; the pidfile is the only evidence.
        var (liveness, pid) = ProcQuery.CheckPidLiveness(ServePidPath());
        switch (liveness)
        {
            case ProcQuery.Liveness.NoPid:
                return new ReapResult(ReapStatus.Absent, "no serve PID file");

            case ProcQuery.Liveness.Dead:
                UnlinkIfExists(ServePidPath());
                return new ReapResult(ReapStatus.CleanedDead, $"reaped dead serve PID={pid}");

            // Live only makes StartAsync log it. A new serve is spawned either way.
            case ProcQuery.Liveness.Alive:
                // PID-reuse guard: a pidfile older than the live holder means
                // that PID got recycled into an unrelated process. Treating
                // it as Live would skip spawning a fresh serve.
                if (pid is { } holder && ProcQuery.PidFileHolderReused(ServePidPath(), holder))
                {
                    UnlinkIfExists(ServePidPath());
                    return new ReapResult(ReapStatus.CleanedDead,
                        $"reaped PID-reused serve PID={pid} (holder newer than pidfile)");
                }

                return new ReapResult(ReapStatus.Live, $"live serve PID={pid}");

            // Unlike the daemon, a serve PID that looks reused is cleared as CleanedDead instead
            // of blocking startup.
            case ProcQuery.Liveness.Unsignalable:
                if (pid is { } blocked && ProcQuery.PidFileHolderReused(ServePidPath(), blocked))
                {
                    UnlinkIfExists(ServePidPath());
                    return new ReapResult(ReapStatus.CleanedDead,
                        $"reaped PID-reused serve PID={pid} (unsignalable holder newer than pidfile)");
                }

                return new ReapResult(ReapStatus.Blocked,
                    $"serve PID={pid} is alive but not signalable from this process " +
                    "(likely launched with different elevation)");

            default:
                return new ReapResult(ReapStatus.Absent, "no serve PID file");
        }
    }

    internal enum ReapStatus { CleanedOrphan, CleanedDead, Live, Blocked, Absent }

    /// <summary>
    /// Returns the first "PID=digits" in the text, or null when none is present or the digits
    /// overflow Int32.
    /// </summary>
    internal static int? PidFromDetail(string detail)
    {
        var match = PidInDetail.Match(detail);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)
            ? p
            : null;
    }

    private static readonly Regex PidInDetail = new("PID=(\\d+)", RegexOptions.Compiled);

    internal static string ReapStatusText(ReapStatus status) => status switch
    {
        ReapStatus.CleanedOrphan => "cleaned-orphan",
        ReapStatus.CleanedDead => "cleaned-dead",
        ReapStatus.Live => "live",
        ReapStatus.Blocked => "blocked",
        _ => "absent"
    };

    /// <summary>
    /// The detail text is placed between the explanation and the PowerShell commands so the PID is
    /// visible to the user.
    /// </summary>
    internal static string BuildDaemonRecoveryText(string detail)
    {
        var lines = new[]
        {
            "A previous DalvaLin install left an ssg daemon running that this",
            "process can't terminate (likely launched as Administrator).",
            "",
            detail,
            "",
            "Unblock it from an elevated PowerShell:",
            "  Get-Process ssg | Stop-Process -Force",
            "  Remove-Item -Recurse -Force \"$env:USERPROFILE\\.dalvalin\\run\"",
            "",
            "Then relaunch DalvaLin Desktop.",
        };
        return string.Join("\n", lines);
    }

    internal static string BuildServeRecoveryText(string detail)
    {
        var lines = new[]
        {
            "A previous DalvaLin install left an ssg serve process running that",
            "this process can't terminate (likely launched as Administrator).",
            "",
            detail,
            "",
            "Unblock it from an elevated PowerShell:",
            "  Get-Process ssg | Stop-Process -Force",
            "  Remove-Item -Force \"$env:USERPROFILE\\.dalvalin\\servd.pid\"",
            "",
            "Then relaunch DalvaLin Desktop.",
        };
        return string.Join("\n", lines);
    }

    // ---- Stop ---------------------------------------------------------

    /// <summary>
    /// Stop the health monitor and kill the processes this app spawned.
    /// Adopted processes are left running.
    /// </summary>
    public void Stop(DaemonHandles? handles)
    {
        StopHealthMonitor();
        lock (_respawned)
        {
            foreach (var child in _respawned)
                try { if (!child.HasExited) child.Kill(); } catch { }
            _respawned.Clear();
        }
        if (handles is null) return;
        // Adopted handles own nothing; the serve stays for whoever started it.
        if (handles.Adopted) return;

        // Each kill has its own try, so a failure on the serve still lets the daemon be killed.
        try
        {
            var server = handles.Server;
            if (server is not null && !server.HasExited) server.Kill();
        }
        catch { }

        try
        {
            var daemon = handles.Daemon;
            if (daemon is not null && !daemon.HasExited) daemon.Kill();
        }
        catch { }
    }

    // ---- eval-daemon health monitor + auto-respawn --------------------

    /// <summary>
    /// Begin watching the eval daemon and <c>ssg serve</c>. On unexpected
    /// death a fresh process is spawned with the same env, gated by
    /// <see cref="DaemonRespawnPolicy"/>. A previously started monitor is
    /// cancelled and replaced.
    /// </summary>
    public void StartHealthMonitor(string ssgPath, IDictionary<string, string?> env)
    {
        // The old loop is cancelled before the flag resets. A tick already running could still see
        // the flag as false and act once more.
        _healthMonitorCts?.Cancel();
        _operatorStopRequested = false;
        // Both counters are reset so a new monitor session starts with a full respawn budget.
        RespawnState = RespawnState.Initial;
        ServeRespawnState = RespawnState.Initial;
        var cts = new CancellationTokenSource();
        _healthMonitorCts = cts;
        // Fire and forget; the loop catches its own exceptions, so nothing is left unobserved.
        _ = HealthMonitorLoopAsync(ssgPath, env, cts.Token);
    }

    /// <summary>
    /// Stop the health monitor and mark the next observation as operator-
    /// initiated so it suppresses respawn instead of racing the operator's
    /// own <see cref="Stop"/> call.
    /// </summary>
    public void StopHealthMonitor()
    {
        // The flag is set before cancelling, so a tick in progress sees it at its next check.
        _operatorStopRequested = true;
        _healthMonitorCts?.Cancel();
        _healthMonitorCts = null;
    }

    private async Task HealthMonitorLoopAsync(string ssgPath, IDictionary<string, string?> env, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes before the first tick, so the first check runs one interval
                // after start.
                await Task.Delay(HealthMonitorIntervalMs, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;
                TickHealthMonitor(ssgPath, env);
            }
        }
        catch (OperationCanceledException) { /* operator stop */ }
        catch (Exception ex)
        {
            Logging.Log($"health-monitor: loop ended unexpectedly: {ex.Message}");
        }
    }

    /// <summary>
    /// One observe → classify → decide → act pass. Kept synchronous and
    /// time-injectable so the auto-respawn tests drive the state machine without
    /// real delays or a live process, and can fast-forward the 5-minute window.
    /// </summary>
    internal void TickHealthMonitor(string ssgPath, IDictionary<string, string?> env)
    {
        // Each tick has its own try/catch, so a fault in one component never skips the other or
        // ends the loop.
        if (!_operatorStopRequested)
        {
            try { TickEvalDaemonRespawn(ssgPath, env); }
            catch (Exception ex) { Logging.Log($"health-monitor: eval daemon tick threw — continuing loop: {ex.Message}"); }
        }
        // An operator stop can set the flag mid-tick: don't launch a serve
        // afterwards.
        if (!_operatorStopRequested)
        {
            try { TickServeRespawn(ssgPath, env); }
            catch (Exception ex) { Logging.Log($"health-monitor: ssg serve tick threw — continuing loop: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Observe → classify → decide → act for the eval daemon.
    /// </summary>
    private void TickEvalDaemonRespawn(string ssgPath, IDictionary<string, string?> env)
    {
        var reap = ReapStaleDaemon();

        // A cleaned-up dead or orphaned daemon is a crash. A live daemon — or
        // one that was only BLOCKED, or absent — is not; otherwise a respawn
        // would pile a duplicate daemon on top of a working one.
        var declaredDead = reap.Status is not (ReapStatus.Live or ReapStatus.Blocked or ReapStatus.Absent);

        var wasSurfaced = RespawnState.MaxAttemptsSurfaced;
        // Captured before Evaluate overwrites RespawnState; the Exited handler restores it if the
        // respawn exits benign.
        var rollbackState = RespawnState;

        // The stop flag is passed too, so the policy can return Suppressed itself.
        var decision = DaemonRespawnPolicy.Evaluate(RespawnState, declaredDead, _operatorStopRequested, Clock());
        lock (_respawnGate) RespawnState = decision.NextState;

        switch (decision.Action)
        {
            case RespawnAction.RespawnNow:
                Logging.Log($"health-monitor: eval daemon crash detected ({reap.Detail}) — " +
                            $"respawn attempt {RespawnState.AttemptCount}/{DaemonRespawnPolicy.MaxAttempts}");
                Telemetry.Shared.Emit(TelemetryEvent.DaemonUnhealthy, ok: false);
                RespawnEvalDaemon(ssgPath, env, rollbackState);
                break;

            case RespawnAction.MaxAttemptsExceeded:
                // Log once, then stay quiet.
                if (!wasSurfaced)
                {
                    Logging.Log($"health-monitor: eval daemon crash-looped {DaemonRespawnPolicy.MaxAttempts} times " +
                                $"({reap.Detail}) — giving up auto-respawn until it stays healthy or the app restarts");
                }
                break;

            // Throttled / suppressed: nothing to do this tick.
            case RespawnAction.NoAction:
            case RespawnAction.WaitBackoff:
            case RespawnAction.Suppressed:
                break;
        }
    }

    /// <summary>
    /// Observe → classify → decide → act for <c>ssg serve</c> — an
    /// independent state machine (its own <see cref="ServeRespawnState"/>), so a
    /// flapping eval daemon neither starves nor is starved by a flapping serve.
    /// </summary>
    private void TickServeRespawn(string ssgPath, IDictionary<string, string?> env)
    {
        var reap = ReapStaleServe();

        // Mirrors TickEvalDaemonRespawn: only a cleaned-up dead serve is a
        // crash.
        var declaredDead = reap.Status is not (ReapStatus.Live or ReapStatus.Blocked or ReapStatus.Absent);

        var wasSurfaced = ServeRespawnState.MaxAttemptsSurfaced;
        // Unlike the daemon, there is no rollback state: serve exits are never reclassified as
        // benign.
        var decision = DaemonRespawnPolicy.Evaluate(ServeRespawnState, declaredDead, _operatorStopRequested, Clock());
        ServeRespawnState = decision.NextState;

        switch (decision.Action)
        {
            case RespawnAction.RespawnNow:
                Logging.Log($"health-monitor: ssg serve crash detected ({reap.Detail}) — " +
                            $"respawn attempt {ServeRespawnState.AttemptCount}/{DaemonRespawnPolicy.MaxAttempts}");
                Telemetry.Shared.Emit(TelemetryEvent.DaemonUnhealthy, ok: false);
                RespawnServe(ssgPath, env);
                break;

            case RespawnAction.MaxAttemptsExceeded:
                if (!wasSurfaced)
                {
                    Logging.Log($"health-monitor: ssg serve crash-looped {DaemonRespawnPolicy.MaxAttempts} times " +
                                $"({reap.Detail}) — giving up auto-respawn until it stays healthy or the app restarts");
                }
                break;

            // Throttled / suppressed: nothing to do this tick.
            case RespawnAction.NoAction:
            case RespawnAction.WaitBackoff:
            case RespawnAction.Suppressed:
                break;
        }
    }

    /// <summary>
    /// Spawn a replacement <c>ssg daemon</c> with the same env contract as the
    /// first spawn and keep its output pipes alive via
    /// <see cref="PipeChildOutput"/>, so a second crash is also observable.
    /// </summary>
    private void RespawnEvalDaemon(string ssgPath, IDictionary<string, string?> env, RespawnState rollbackState)
    {
        var cwd = DalvalinHome();
        try { Directory.CreateDirectory(cwd); }
        catch (Exception ex)
        {
            Logging.Log($"health-monitor: warning: could not create spawn cwd {cwd}: {ex.Message} — falling back to null");
            cwd = null;
        }

        var daemonResult = SpawnProcess(ssgPath, new[] { "daemon" }, env, cwd, "ssg daemon (auto-respawn)");
        if (!daemonResult.Ok || daemonResult.Child is null)
        {
            var err = daemonResult.Error ?? new FormattedSpawnError("ssg daemon respawn failed", "ssg daemon auto-respawn spawn failed");
            Logging.Log($"health-monitor: eval daemon respawn spawn failed:\n{err.Detail}");
            // A failed spawn still uses up the attempt already recorded by Evaluate, so repeated
            // failures reach the cap.
            return;
        }

        if (!SuperviseChild(daemonResult.Child.Id))
        {
            Logging.Log(
                $"health-monitor: warning: respawned eval daemon PID={daemonResult.Child.Id} not assigned to " +
                "the Windows Job Object — a desktop crash may orphan it (graceful quit still reaps)");
        }

        // Keep the stderr tail so an exit caused by an owned daemon already
        // listening can be told apart from a crash.
        var stderrTail = new List<string>();
        PipeChildOutput(daemonResult.Child, "daemon (auto-respawn)", stderrTail);
        var child = daemonResult.Child;
        lock (_respawned) _respawned.Add(child);
        // The Exited handler runs on a pool thread. It restores RespawnState only while it still
        // holds this attempt's state, so a later tick's record is never overwritten.
        var attempted = RespawnState;
        child.Exited += (_, _) =>
        {
            bool looksLikePidguard;
            lock (stderrTail)
            {
                // Only the last 10 stderr lines are kept, so the marker must appear near the end
                // of the output.
                looksLikePidguard = stderrTail.Exists(line =>
                    line.Contains(OwnedDaemonAlreadyListeningMarker, StringComparison.OrdinalIgnoreCase));
            }
            if (looksLikePidguard)
            {
                // Not a crashed daemon — roll back this attempt's bookkeeping
                // so a retrying loser can't build up a crash-loop warning.
                lock (_respawnGate) { if (ReferenceEquals(RespawnState, attempted)) RespawnState = rollbackState; }
                Logging.Log($"health-monitor: eval daemon respawn PID={child.Id} exited benign " +
                            $"(\"{OwnedDaemonAlreadyListeningMarker}\") — an owned daemon already serves eval; not counted as a crash attempt");
            }
        };
        Logging.Log($"health-monitor: respawned eval daemon PID={daemonResult.Child.Id}");
    }

    /// <summary>
    /// Respawn a dead <c>ssg serve</c> on the port the app last recorded it
    /// owning. The eval daemon keeps running independently across this
    /// respawn.
    /// </summary>
    private void RespawnServe(string ssgPath, IDictionary<string, string?> env)
    {
        var port = ActiveDashboardPort;
        // Null until StartAsync has adopted or spawned a serve.
        if (port is null)
        {
            // Never guess a port: that could launch a second, untracked
            // serve.
            Logging.Log("health-monitor: cannot respawn ssg serve — no active dashboard port recorded");
            return;
        }

        var cwd = DalvalinHome();
        try { Directory.CreateDirectory(cwd); }
        catch (Exception ex)
        {
            Logging.Log($"health-monitor: warning: could not create spawn cwd {cwd}: {ex.Message} — falling back to null");
            cwd = null;
        }

        // Reusing the old port relies on the dead serve having released it; no free-port check is
        // done here.
        var serveResult = SpawnProcess(ssgPath, new[] { "serve", "--port", port.Value.ToString(CultureInfo.InvariantCulture) }, env, cwd, "ssg serve (auto-respawn)");
        if (!serveResult.Ok || serveResult.Child is null)
        {
            var err = serveResult.Error ?? new FormattedSpawnError("ssg serve respawn failed", "ssg serve auto-respawn spawn failed");
            Logging.Log($"health-monitor: ssg serve respawn spawn failed:\n{err.Detail}");
            return;
        }

        if (!SuperviseChild(serveResult.Child.Id))
        {
            Logging.Log(
                $"health-monitor: warning: respawned ssg serve PID={serveResult.Child.Id} not assigned to " +
                "the Windows Job Object — a desktop crash may orphan it (graceful quit still reaps)");
        }

        PipeChildOutput(serveResult.Child, "serve (auto-respawn)");
        lock (_respawned) _respawned.Add(serveResult.Child);
        Logging.Log($"health-monitor: respawned ssg serve PID={serveResult.Child.Id} on :{port}");
    }

    /// <summary>
    /// Wire up <c>stdout</c> / <c>stderr</c> forwarder to the log file so ssg
    /// crash diagnostics are recoverable. If a stderrTail list is supplied,
    /// the last few lines are remembered so the caller can surface an
    /// actionable error if the child exits before binding.
    /// </summary>
    private static void PipeChildOutput(Process child, string label, List<string>? stderrTail = null)
    {
        try
        {
            // Handlers are attached before EnableRaisingEvents and BeginRead, so no early line or
            // exit is missed.
            child.OutputDataReceived += (_, e) =>
            {
                if (e.Data is not null) Logging.Log($"[{label} stdout] {e.Data}");
            };
            child.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                Logging.Log($"[{label} stderr] {e.Data}");
                if (stderrTail is not null)
                {
                    lock (stderrTail)
                    {
                        stderrTail.Add(e.Data);
                        // Capped at 10 lines, dropping the oldest, so a chatty child can't grow
                        // the list without bound.
                        if (stderrTail.Count > 10) stderrTail.RemoveAt(0);
                    }
                }
            };
            child.Exited += (_, _) =>
            {
                int? code = null;
                // ExitCode can throw if the handle is unusable; the exit is then logged as null.
                try { code = child.ExitCode; } catch { }
                Logging.Log($"{label} exited code={code?.ToString(CultureInfo.InvariantCulture) ?? "null"}");
            };
            child.EnableRaisingEvents = true;
            child.BeginOutputReadLine();
            child.BeginErrorReadLine();
        }
        catch
        {
            // Pipes already gone — child exited too fast to attach. Logging
            // missing isn't fatal.
        }
    }

    internal readonly record struct ScanResult(int? AdoptPort, IReadOnlyList<int> StaleServePids);
    internal readonly record struct ServeInfo(string? Version, int? Pid);
    internal readonly record struct SsgUpdateProbe(bool Available, string? Latest);
}
