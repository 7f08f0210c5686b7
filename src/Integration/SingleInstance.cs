using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Daemon;

namespace DalvaLin.Desktop.Integration;

/// Single-instance lockfile: one process per DalvaLin home. A duplicate
/// launch exits cleanly without killing the owner.
public static class SingleInstance
{
    private const string PipeName = "dalvalin-desktop";

    private static string LockPath() => Path.Combine(Paths.DalvalinHome(), "desktop.lock");

    /// Cmdline patterns identifying a DalvaLin Desktop instance owner. Dev
    /// (com.dalvalin.desktop) plus packaged names. The lock owner must look
    /// like a DalvaLin Desktop process; otherwise we treat the lock as
    /// stale and adopt.
    public static bool IsAlteNiaCmdline(string cmdline)
    {
        // The match is case-insensitive on substrings, so any command line containing either name
        // counts as an instance.
        var lower = cmdline.ToLowerInvariant();
        return lower.Contains("com.dalvalin.desktop") || lower.Contains("altenia");
    }

    private static bool OwnerIsLiveInstance(int owner)
    {
        var liveness = ProcQuery.ProcessSignalable(owner);
        if (liveness == ProcQuery.Liveness.Dead || liveness == ProcQuery.Liveness.NoSuch)
        {
            return false;
        }
        var cmdline = ProcQuery.ProcessCmdline(owner);
        // A null command line means it could not be read; the process is treated as live so two
        // instances never run at once.
        if (cmdline is null)
        {
            // Pid live but cmdline unreadable: hold the lock rather than risk a
            // double-instance.
            return true;
        }
        return IsAlteNiaCmdline(cmdline);
    }

    /// Try to own the lock. Returns false when a live desktop owns it.
    public static bool Acquire()
    {
        var lockPath = LockPath();
        try { Directory.CreateDirectory(Paths.DalvalinHome()); } catch { /* surfaced on write */ }
        if (TryCreateLock(lockPath))
        {
            return true;
        }

        var owner = ReadOwner(lockPath);
        // -1 from ReadOwner covers both read failures and a non-numeric lock body; 0 is an empty
        // lock, left by a process that died before writing its pid, and is adopted below.
        if (owner < 0)
        {
            // Unreadable/corrupt lock: refuse rather than adopt a possibly-live one.
            return false;
        }
        // Comparing with our own pid lets repeated Acquire calls in one process succeed.
        if (owner == CurrentPid())
        {
            return true; // our own stale/duplicate lock
        }
        if (owner > 0 && OwnerIsLiveInstance(owner))
        {
            return false; // a live DalvaLin Desktop owns it
        }
        // Owner dead, pid never written, or pid recycled into a non-desktop process: adopt.
        try { File.Delete(lockPath); } catch { /* ignore */ }
        return TryCreateLock(lockPath);
    }

    public static void Release()
    {
        try
        {
            var path = LockPath();
            if (!File.Exists(path)) return;
            var owner = ReadOwner(path);
            // Only the owning process deletes the lock, so a duplicate launch never removes the
            // primary's lock.
            if (owner == CurrentPid())
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ignore
        }
    }

    private static bool TryCreateLock(string path)
    {
        try
        {
            // CreateNew fails if the file already exists, so creating the file is the atomic claim
            // on the lock.
            using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var bytes = Encoding.UTF8.GetBytes(CurrentPid().ToString(System.Globalization.CultureInfo.InvariantCulture));
            fs.Write(bytes, 0, bytes.Length);
            return true;
        }
        catch (IOException) when (File.Exists(path))
        {
            return false; // someone else holds it
        }
        catch
        {
            // On any other failure, such as a missing directory or no permission, the instance
            // runs without a lock instead of exiting.
            return true; // directory missing etc.: never lose the instance over housekeeping
        }
    }

    private static int ReadOwner(string path)
    {
        try
        {
            var body = File.ReadAllText(path).Trim();
            if (body.Length == 0)
            {
                return 0;
            }
            if (int.TryParse(body, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pid))
            {
                return pid;
            }
        }
        catch { }
        return -1;
    }

    private static int CurrentPid()
    {
        return Environment.ProcessId;
    }

    private static readonly JsonSerializerOptions JsonOpts = new();

    /// Forward a secondary invocation's argv to the primary by writing a JSON
    /// array of string args onto the singleton pipe. If the pipe isn't served,
    /// the failure is only logged.
    public static void ForwardArgsToPrimary(string[] args) => ForwardArgsToPrimary(args, PipeName);

    internal static void ForwardArgsToPrimary(string[] args, string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.None);
            // Waits at most 1000 ms for the primary; on timeout the arguments are dropped and only
            // logged.
            client.Connect(1000);
            var text = JsonSerializer.Serialize(args, JsonOpts) + "\n";
            var bytes = Encoding.UTF8.GetBytes(text);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
        }
        catch (Exception e)
        {
            Logging.Log($"[single-instance] forward to primary failed: {e.Message}");
        }
    }
}
