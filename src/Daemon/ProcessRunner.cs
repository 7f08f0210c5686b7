using System.Diagnostics;
using System.Text;

namespace DalvaLin.Desktop.Daemon;

/// <summary>
/// A spawn failure: a one-line Summary and a Detail (shown to the user and logged) naming the
/// label, path, working folder and reason.
/// </summary>
public sealed record FormattedSpawnError(string Summary, string Detail);

/// <summary>
/// Outcome of <see cref="ProcessRunner.Spawn"/>: Child is set when Ok, Error when not.
/// </summary>
public sealed record SpawnResult(bool Ok, Process? Child, FormattedSpawnError? Error);

/// <summary>
/// Starts ssg children with an explicit environment, redirected output and no window.
/// </summary>
public static class ProcessRunner
{
    /// <summary>
    /// Starts <paramref name="path"/> with <paramref name="args"/>, only the variables in
    /// <paramref name="env"/> (null values skipped) and <paramref name="cwd"/> when not null.
    /// Stdout/stderr are redirected but not read: the caller begins reading them.
    /// </summary>
    public static SpawnResult Spawn(string path, IEnumerable<string> args, IDictionary<string, string?> env, string? cwd, string label)
    {
        if (!File.Exists(path))
        {
            return Failed(label, path, cwd,
                "the executable does not exist (antivirus may have quarantined or removed it)");
        }

        var psi = new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = false,
            RedirectStandardInput = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        if (cwd is not null) psi.WorkingDirectory = cwd;
        psi.EnvironmentVariables.Clear();
        foreach (var kv in env)
        {
            if (kv.Value is not null) psi.EnvironmentVariables[kv.Key] = kv.Value;
        }

        var child = new Process { StartInfo = psi };
        try
        {
            if (!child.Start())
            {
                child.Dispose();
                return Failed(label, path, cwd, "Process.Start returned false");
            }
        }
        catch (Exception ex)
        {
            child.Dispose();
            return Failed(label, path, cwd, ex.Message);
        }
        return new SpawnResult(true, child, null);
    }

    private static SpawnResult Failed(string label, string path, string? cwd, string reason)
    {
        var summary = $"{label} could not start: {reason}";
        var detail = $"{label} could not start.\n  path: {path}\n  cwd: {cwd ?? "<inherited>"}\n  reason: {reason}";
        return new SpawnResult(false, null, new FormattedSpawnError(summary, detail));
    }
}
