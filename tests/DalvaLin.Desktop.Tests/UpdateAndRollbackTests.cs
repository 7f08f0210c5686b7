/*
 * Tests the desktop app's rollback, self-update and single-instance lock against the temporary
 * home that TestHome sets up. Record seeds the rollback point that Rollback.Check and
 * Rollback.Perform read from rollback.json. The updater test points Updater at a local FakeServe
 * that serves both the update descriptor and the package. The lock test rewrites desktop.lock
 * between SingleInstance.Acquire calls to mimic each kind of leftover owner. Assertions check
 * returned outcomes and exit codes, and that refused operations leave files untouched.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using DalvaLin.Desktop.Integration;
using DalvaLin.Desktop.Update;

namespace DalvaLin.Desktop.Tests;

public class UpdateAndRollbackTests
{
    /// <summary>A retained 1.0.0 binary and its rollback record; returns the retained file.</summary>
    static string Record(TestHome home, bool keepBinary = true)
    {
        string retained = Path.Combine(home.Home, "rollback", "1.0.0", "com.dalvalin.desktop.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(retained)!);
        if (keepBinary) File.WriteAllText(retained, "OLD");
        // The record names the retained path even when keepBinary is false, so a record can
        // outlive its binary.
        File.WriteAllText(Path.Combine(home.Home, "rollback.json"),
            JsonSerializer.Serialize(new RollbackState("1.0.0", retained, "2024-05-01T09:30:15.123Z")));
        return retained;
    }

    [Fact]
    public void RollbackRefusesWithoutAUsableRollbackPoint()
    {
        using var home = new TestHome();
        string target = Path.Combine(home.Profile, "app.exe");
        File.WriteAllText(target, "NEW");

        // There is no rollback.json yet, so Perform reports NoRollbackPoint with exit code 1, the
        // code every refusal in this test returns.
        var none = Rollback.Perform(target, "1.1.0", isPackaged: false);
        Assert.Equal((RollbackOutcome.NoRollbackPoint, 1), (none.Outcome, none.ExitCode));
        Directory.CreateDirectory(home.Home);
        // A record that cannot be parsed counts as no record instead of throwing.
        File.WriteAllText(Path.Combine(home.Home, "rollback.json"), "{ torn");
        Assert.Equal(RollbackOutcome.NoRollbackPoint, Rollback.Check("1.1.0", false).Outcome);

        // With the binary absent, the record is readable but unusable, which gives
        // PrevBinaryMissing.
        Record(home, keepBinary: false);
        var gone = Rollback.Perform(target, "1.1.0", isPackaged: false);
        Assert.Equal((RollbackOutcome.PrevBinaryMissing, 1), (gone.Outcome, gone.ExitCode));

        Record(home);
        // A packaged install is refused as StoreManaged even though both the record and the binary
        // are present.
        var store = Rollback.Perform(target, "1.1.0", isPackaged: true);
        Assert.Equal((RollbackOutcome.StoreManaged, 1), (store.Outcome, store.ExitCode));
        // An empty target path fails instead of restoring.
        var noPath = Rollback.Perform("", "1.1.0", isPackaged: false);
        Assert.Equal((RollbackOutcome.Failed, 1), (noPath.Outcome, noPath.ExitCode));
        // None of the refusals above replaced the current binary or deleted the record.
        Assert.Equal("NEW", File.ReadAllText(target));
        Assert.True(File.Exists(Path.Combine(home.Home, "rollback.json")));
    }

    [Fact]
    public void RollbackChecksWithoutChangesThenRestoresOnce()
    {
        using var home = new TestHome();
        Record(home);
        string target = Path.Combine(home.Profile, "app.exe");
        File.WriteAllText(target, "NEW");

        // Check reports what Perform would do, with exit code 0, and leaves the target unchanged.
        var check = Rollback.Check("1.1.0", isPackaged: false);
        Assert.Equal((RollbackOutcome.WouldRestore, 0), (check.Outcome, check.ExitCode));
        Assert.Equal("NEW", File.ReadAllText(target));

        var done = Rollback.Perform(target, "1.1.0", isPackaged: false);
        Assert.Equal((RollbackOutcome.Restored, 0), (done.Outcome, done.ExitCode));
        Assert.Equal("OLD", File.ReadAllText(target));
        // The restore consumes the record, so a second Perform finds no rollback point.
        Assert.Equal(RollbackOutcome.NoRollbackPoint, Rollback.Perform(target, "1.1.0", false).Outcome);
    }

    [Fact]
    public async Task UpdaterRefusesAPackageWithAnotherHashOrAFarAwayUrl()
    {
        using var home = new TestHome();
        using var serve = new FakeServe();
        // Disposing the archive completes the zip, and leaveOpen keeps the memory stream readable
        // for the route.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var w = new StreamWriter(archive.CreateEntry("com.dalvalin.desktop.exe").Open()))
            w.Write("new build");
        serve.Routes["/downloads/desktop-9.9.9.zip"] = () => zip.ToArray();
        string url = $"http://127.0.0.1:{serve.Port}/downloads/desktop-9.9.9.zip";
        // The advertised hash is not the archive's, so the package is downloaded and then refused
        // on its SHA-256.
        serve.Json("/api/desktop/update", new { available = true, version = "9.9.9", url, sha256 = new string('0', 64) });
        var updater = new Updater(() => serve.Port, () => { }, null, null);

        await updater.CheckAsync(CancellationToken.None);
        Assert.Contains(serve.Requests, r => r.Path == "/downloads/desktop-9.9.9.zip");
        Assert.Contains("refused update 9.9.9: SHA-256", home.Log());

        // A package URL away from the loopback host is refused by its address.
        serve.Json("/api/desktop/update", new { available = true, version = "9.9.9", url = "http://updates.example/desktop-9.9.9.zip", sha256 = new string('0', 64) });
        await updater.CheckAsync(CancellationToken.None);
        Assert.Contains("is not a loopback http address", home.Log());

        // Neither refusal left an update ready or created the staging directory.
        Assert.False(updater.UpdateReadyToApply);
        Assert.False(Directory.Exists(Path.Combine(home.Home, "updates", "staging")));
    }

    [Fact]
    public void LockIsOwnedByPidAndStaleOrUnreadableLocksAreHandled()
    {
        using var home = new TestHome();
        string lockFile = Path.Combine(home.Home, "desktop.lock");
        string me = Environment.ProcessId.ToString();
        // Acquire writes this process's id into the lock, and Release deletes the file.
        Assert.True(SingleInstance.Acquire());
        Assert.Equal(me, File.ReadAllText(lockFile));
        SingleInstance.Release();
        Assert.False(File.Exists(lockFile));

        // Acquire treats a numeric pid that it does not match to a running desktop as stale, takes
        // the lock over and rewrites it with this process's id.
        File.WriteAllText(lockFile, (int.MaxValue - 7).ToString());
        Assert.True(SingleInstance.Acquire());
        Assert.Equal(me, File.ReadAllText(lockFile));

        // A crash between creating the lock and writing its pid leaves it empty.
        File.WriteAllText(lockFile, "");
        Assert.True(SingleInstance.Acquire());
        Assert.Equal(me, File.ReadAllText(lockFile));

        // Non-numeric contents are not treated as stale. Acquire refuses, and Release leaves a
        // lock this process does not own in place.
        File.WriteAllText(lockFile, "garbage");
        Assert.False(SingleInstance.Acquire());
        SingleInstance.Release();
        Assert.Equal("garbage", File.ReadAllText(lockFile));

        // A live process whose command line names the desktop (sh blocks on its own stdin, no child).
        using var owner = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"read x\" com.dalvalin.desktop") { UseShellExecute = false, RedirectStandardInput = true })!;
        // The finally block kills the shell, which ends its blocking read even when an assertion
        // fails.
        try
        {
            // The lock now names a live process whose command line carries the desktop's name, so
            // it counts as another running instance.
            File.WriteAllText(lockFile, owner.Id.ToString());
            Assert.False(SingleInstance.Acquire());
            SingleInstance.Release();
            Assert.Equal(owner.Id.ToString(), File.ReadAllText(lockFile));
        }
        finally { owner.Kill(); }
    }
}
