/*
 * Possible results of deciding whether to respawn the daemon, including backoff and attempt
 * limits.
 */
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Daemon;

internal enum RespawnAction { NoAction, RespawnNow, WaitBackoff, Suppressed, MaxAttemptsExceeded }
