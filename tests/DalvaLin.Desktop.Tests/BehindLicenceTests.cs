/*
 * End-to-end tests that run the real app in a TestHome against a FakeServe stub for the health,
 * licence, guard, approval, session and update routes. The first test follows one adopted serve
 * through the dashboard, the tray, the terminal poller and an applied update, then runs a copied
 * executable with --rollback to undo it. The second test starts a real daemon, lets the health
 * monitor respawn it after a kill, and checks that quitting reaps only that daemon.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Daemon;
using DalvaLin.Desktop.Integration;
using DalvaLin.Desktop.Ui;
using DalvaLin.Desktop.Update;

namespace DalvaLin.Desktop.Tests;

/// <summary>
/// Behind the licence gate (passed by a completed wizard, never by a licence): a loopback serve of
/// the bundled version is adopted, and everything that hangs off a running serve does its job.
/// </summary>
public class BehindLicenceTests
{
    [Fact]
    public void AdoptedServeDrivesDashboardTrayPollersAndUpdateThatRollbackUndoes()
    {
        using var home = new TestHome();
        WizardState.Save(s => s.SetupCompleted = true);
        Directory.CreateDirectory(Path.Combine(home.Home, "run"));
        // The expected URL and bearer header use tok-123 without the trailing newline, so the app
        // must trim what it reads from this file.
        File.WriteAllText(Path.Combine(home.Home, "run", "daemon.token"), "tok-123\n");

        using var serve = new FakeServe();
        string origin = $"http://127.0.0.1:{serve.Port}";
        // The version matches the bundled one, which is why the app adopts this serve instead of
        // starting its own.
        serve.Json("/healthz", new { status = "ok", version = "1.4.0", pid = 4242 });
        serve.Json("/api/json/license", new { status = "healthy" });
        // These values become the tray badges checked below. A protected status with 4 files reads
        // "protected (4 watched)", status tamper reads "tamper detected", and latestVersion gives
        // the SSG update item.
        serve.Json("/api/health", new
        {
            updateAvailable = true, latestVersion = "1.5.0",
            configGuard = new { protectionEnabled = true, status = "protected", protectedFileCount = 4 },
            memoryGuard = new { protectionEnabled = true, status = "tamper", lastEventAt = 17 },
        });
        serve.Json("/api/asks/pending", new { count = 2 });
        serve.Json("/api/exec/sessions", new { sessions = Array.Empty<object>() });
        var newBuild = Encoding.UTF8.GetBytes("desktop build 9.9.9");
        // The archive holds one entry with known bytes so the binary can be compared after
        // applying. The ZipArchive is disposed before ToArray so that its central directory is
        // written.
        byte[] zip;
        using (var ms = new MemoryStream())
        {
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
            using (var e = z.CreateEntry("com.dalvalin.desktop.exe").Open()) e.Write(newBuild, 0, newBuild.Length);
            zip = ms.ToArray();
        }
        // The advertised digest is the lowercase hex SHA-256 of exactly the bytes served for the
        // download.
        using (var sha = SHA256.Create())
            serve.Json("/api/desktop/update", new { available = true, version = "9.9.9", url = origin + "/downloads/desktop-9.9.9.zip",
                sha256 = BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "").ToLowerInvariant() });
        serve.Routes["/downloads/desktop-9.9.9.zip"] = () => zip;

        var oldBuild = Encoding.UTF8.GetBytes("desktop build old");
        // The binary to overwrite lives under the test profile, away from the test host's own
        // executable.
        var binary = Path.Combine(home.Profile, "app", "com.dalvalin.desktop.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(binary)!);
        File.WriteAllBytes(binary, oldBuild);
        // CurrentBinaryPath is static, so the finally block restores it even when an assertion
        // fails.
        var previousBinaryPath = Updater.CurrentBinaryPath;
        try
        {
            using var app = new AppHarness();
            // Window and tray state is read through OnUi because it belongs to the UI thread;
            // _mainWindow is null until the dashboard opens.
            string? Source() => app.OnUi(() => app.Get<DashboardWindow?>("_mainWindow")?.Web.CoreWebView2?.Source);
            List<string> Tray() => app.OnUi(() => app.Get<TrayController>("_tray").Menu.Items.OfType<ToolStripItem>().Select(i => i.Text).ToList());

            // Adopted, so the dashboard opens on the serve with the daemon token.
            Wait.Until(() => Source() == origin + "/?token=tok-123", 60_000, "dashboard at root; now " + Source());
            home.WaitForLog($"adopted existing ssg serve (v1.4.0) on :{serve.Port}");

            // Guard badges, the SSG update, the pending approvals and the staged desktop update reach the tray.
            var expected = new[] { "Config Guard: protected (4 watched)", "Memory Guard: tamper detected",
                "Update SSG to v1.5.0", "2 pending approval(s)", "Update to v9.9.9" };
            // The pollers fill the tray independently, so all five items are awaited together.
            Wait.Until(() => expected.All(Tray().Contains), 30_000, "tray items; now " + string.Join(" | ", Tray()));

            // The terminal poller moves the dashboard to a session once it becomes active.
            serve.Json("/api/exec/sessions", new { sessions = new[] { new { id = "s1", active = true } } });
            // The session id comes before the token: id s1 gives
            // /plugins/terminal?id=s1&token=tok-123.
            Wait.Until(() => Source() == origin + "/plugins/terminal?id=s1&token=tok-123", 30_000, "terminal; now " + Source());
            // Every probe, poller and the updater carried the daemon token.
            Assert.Subset(serve.Requests.Where(r => r.Authorization == "Bearer tok-123").Select(r => r.Path).ToHashSet(),
                new HashSet<string>(serve.Routes.Keys));

            // Applying keeps a rollback point, puts the staged build in place and quits.
            Updater.CurrentBinaryPath = () => binary;
            app.ClickTray("apply-update");
            // Applying quits the app, so the exit is the point after which rollback.json and the
            // binary can be read.
            Assert.True(app.WaitForExit(), "app quits after applying");
            // rollback.json names the running version and a retained copy that still holds the old
            // bytes.
            var state = JsonSerializer.Deserialize<RollbackState>(File.ReadAllText(Path.Combine(home.Home, "rollback.json")))!;
            Assert.Equal(AppInfo.Version, state.PreviousVersion);
            Assert.Equal(oldBuild, File.ReadAllBytes(state.RetainedBinary));
            Assert.Equal(newBuild, File.ReadAllBytes(binary));
        }
        finally { Updater.CurrentBinaryPath = previousBinaryPath; }

        // `--rollback` restores over its own binary, so run a copy of the program as its own process.
        var copy = Path.Combine(home.Profile, "copy");
        Directory.CreateDirectory(copy);
        // The DLLs and files named like the executable are enough to start the program from the
        // copy.
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || Path.GetFileName(f).StartsWith("com.dalvalin.desktop.exe")))
            File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
        var exe = Path.Combine(copy, "com.dalvalin.desktop.exe");
        // Under Mono the executable is launched through mono, with the exe path as its first
        // argument.
        bool mono = Type.GetType("Mono.Runtime") is not null;
        var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + "--rollback")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // USERPROFILE points the child at the test profile, where it finds the rollback.json
        // written above.
        psi.EnvironmentVariables["USERPROFILE"] = home.Profile;
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        Assert.True(p.ExitCode == 0, output);
        Assert.Contains("Restored version " + AppInfo.Version, output);
        Assert.Equal(oldBuild, File.ReadAllBytes(exe));
        // A completed rollback deletes its record.
        Assert.False(File.Exists(Path.Combine(home.Home, "rollback.json")));
    }

    [Fact]
    public void QuitReapsTheDaemonThatTheHealthMonitorRespawned()
    {
        using var home = new TestHome();
        WizardState.Save(s => s.SetupCompleted = true);
        using var serve = new FakeServe();
        serve.Json("/healthz", new { status = "ok", version = "1.4.0", pid = 4242 });
        serve.Json("/api/json/license", new { status = "healthy" });
        // The profile's daemon runs before the program starts and adopts the serve.
        using var first = ProcessRunner.Spawn(SsgPath.ResolveSsgBinary()!, new[] { "daemon" }, SsgPath.SsgEnv(), null, "daemon").Child!;
        // The pidfile naming this child's pid shows the daemon is running before the app starts.
        Wait.Until(() => ProcQuery.CheckPidLiveness(ProcQuery.DaemonPidPath()).Pid == first.Id, 30_000, "first daemon up");

        using var app = new AppHarness();
        home.WaitForLog($"adopted existing ssg serve (v1.4.0) on :{serve.Port}");
        // Set after startup so the kill below is noticed within 200 ms rather than at the default
        // interval.
        app.Get<DaemonManager>("_daemon").HealthMonitorIntervalMs = 200;
        first.Kill();
        home.WaitForLog("[daemon (auto-respawn) stdout] ssg daemon 1.4.0 listening");

        app.ClickTray("quit");
        Assert.True(app.WaitForExit(), "app quits");
        // The respawned daemon was started by the app, so quitting must stop it; its pidfile
        // holder leaving Alive shows that.
        Wait.Until(() => ProcQuery.CheckPidLiveness(ProcQuery.DaemonPidPath()).Liveness != ProcQuery.Liveness.Alive, 10_000, "respawned daemon reaped");
        // The adopted serve was not this program's to stop.
        Assert.True(PortProbe.ProbePortAsync(serve.Port, 250).GetAwaiter().GetResult());
    }
}
