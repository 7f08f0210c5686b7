using System.Diagnostics;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Daemon;

/// <summary>Holds the live daemon + server child process handles.</summary>
public sealed record DaemonHandles(Process Daemon, Process Server, int DashboardPort, bool Adopted);

/// <summary>
/// Thrown when the daemon/server child exits before becoming ready. Carries the formatted
/// error context so callers can surface an actionable message instead of a jargon log line.
/// </summary>
public sealed class SpawnFailedException : Exception
{
    /// <summary>
    /// Identifies which child failed, as passed by the thrower.
    /// </summary>
    public string Which { get; }

    public FormattedSpawnError Formatted { get; }

    public SpawnFailedException(string which, FormattedSpawnError formatted)
        : base(formatted.Summary) => (Which, Formatted) = (which, formatted);
}

/// <summary>
/// Thrown when a daemon/server that cannot be reaped is in the way, so the caller can
/// force-start only the exact processes for the selected profile/port after one confirmation prompt.
/// </summary>
public sealed class StaleUnreapableException : Exception
{
    public string Which { get; }

    /// <summary>
    /// Nullable when the blocking process's id is unknown.
    /// </summary>
    public int? Pid { get; }

    public string Diagnostic { get; }

    public StaleUnreapableException(string which, int? pid, string diagnostic)
        : base(diagnostic)
    {
        Which = which;
        Pid = pid;
        Diagnostic = diagnostic;
    }
}
