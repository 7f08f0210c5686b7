using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Daemon;

/// <summary>
/// Process and pidfile queries for the ssg daemon and serve: liveness, PID reuse, command line.
/// </summary>
public static class ProcQuery
{
    /// <summary>
    /// Alive: running and reachable. Dead: existed but has exited. NoPid: no usable pidfile.
    /// Unsignalable: running but access is denied. NoSuch: no process has that id.
    /// </summary>
    public enum Liveness { Alive, Dead, NoPid, Unsignalable, NoSuch }

    /// <summary>
    /// Slack for comparing a pidfile's write time with a process start time, whose clocks differ in
    /// resolution (Mono derives start times from boot time in whole seconds).
    /// </summary>
    private static readonly TimeSpan StartTimeSlack = TimeSpan.FromSeconds(2);

    /// <summary><c>&lt;home&gt;/run/daemon.pid</c>, written by the ssg daemon.</summary>
    public static string DaemonPidPath() => Path.Combine(Paths.DalvalinHome(), "run", "daemon.pid");

    /// <summary><c>&lt;home&gt;/run/daemon.sock</c>, created by the ssg daemon.</summary>
    public static string DaemonSocketPath() => Path.Combine(Paths.DalvalinHome(), "run", "daemon.sock");

    /// <summary>True when the daemon's socket file exists (the pidfile is judged separately).</summary>
    public static bool DaemonSocketLikelyExists(string sockPath, string pidPath) => File.Exists(sockPath);

    /// <summary>
    /// Reads the decimal pid in <paramref name="pidPath"/> and classifies it: (NoPid, null) for a
    /// missing or unparseable file, else Alive / Unsignalable / Dead with the pid.
    /// </summary>
    public static (Liveness Liveness, int? Pid) CheckPidLiveness(string pidPath)
    {
        int pid;
        try
        {
            if (!File.Exists(pidPath)) return (Liveness.NoPid, null);
            var text = File.ReadAllText(pidPath).Trim();
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid) || pid <= 0)
                return (Liveness.NoPid, null);
        }
        catch
        {
            return (Liveness.NoPid, null);
        }

        return ProcessSignalable(pid) switch
        {
            Liveness.Alive => (Liveness.Alive, pid),
            Liveness.Unsignalable => (Liveness.Unsignalable, pid),
            _ => (Liveness.Dead, pid),
        };
    }

    /// <summary>
    /// Alive when the process runs and can be queried; NoSuch when no process has the id; Dead
    /// when it has exited; Unsignalable when access is denied.
    /// </summary>
    public static Liveness ProcessSignalable(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.HasExited ? Liveness.Dead : Liveness.Alive;
        }
        catch (ArgumentException)
        {
            return Liveness.NoSuch;
        }
        catch (InvalidOperationException)
        {
            // Exited between the lookup and the query.
            return Liveness.Dead;
        }
        catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException)
        {
            return Liveness.Unsignalable;
        }
    }

    /// <summary>
    /// True when the pidfile was written before the live process holding <paramref name="pid"/>
    /// started, i.e. the pid was recycled; false when either time can't be read.
    /// </summary>
    public static bool PidFileHolderReused(string pidPath, int pid)
    {
        try
        {
            if (!File.Exists(pidPath)) return false;
            var written = File.GetLastWriteTimeUtc(pidPath);
            using var process = Process.GetProcessById(pid);
            var started = process.StartTime.ToUniversalTime();
            return written + StartTimeSlack < started;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The process command line from <c>/proc/&lt;pid&gt;/cmdline</c> (NULs as spaces), or null
    /// where it can't be read — always on Windows, which has no /proc.
    /// </summary>
    public static string? ProcessCmdline(int pid)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) return null;
        try
        {
            var path = "/proc/" + pid.ToString(CultureInfo.InvariantCulture) + "/cmdline";
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllText(path).TrimEnd('\0');
            return raw.Length == 0 ? null : raw.Replace('\0', ' ');
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when a token names <c>ssg</c> or <c>ssg.exe</c> and the first non-option argument
    /// after it is <c>daemon</c> (e.g. <c>mono /x/ssg.exe daemon</c>).
    /// </summary>
    public static bool IsSsgDaemonCmdline(string cmdline)
    {
        var tokens = cmdline.Split(new[] { ' ', '\t', '\0' }, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i].Trim('"', '\'');
            var name = token.Substring(token.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            if (!name.Equals("ssg", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("ssg.exe", StringComparison.OrdinalIgnoreCase))
                continue;

            var next = tokens.Skip(i + 1).Select(t => t.Trim('"', '\'')).FirstOrDefault(t => !t.StartsWith("-", StringComparison.Ordinal));
            if (next == "daemon") return true;
        }
        return false;
    }
}
