namespace DalvaLin.Desktop.Daemon;

/// <summary>
/// Auto-respawn bookkeeping for one component: attempts in the current window, when the window
/// began, the last attempt, and whether the cap was already surfaced.
/// </summary>
internal sealed record RespawnState(int AttemptCount, DateTime? WindowStartedAt, DateTime? LastAttemptAt, bool MaxAttemptsSurfaced)
{
    /// <summary>No attempts yet.</summary>
    public static RespawnState Initial { get; } = new(0, null, null, false);
}

/// <summary>What to do this tick, and the state to keep for the next one.</summary>
internal readonly record struct RespawnDecision(RespawnAction Action, RespawnState NextState);

/// <summary>
/// Pure respawn decision: operator stop suppresses, a live component needs nothing, a dead one is
/// respawned with exponential backoff (2, 4, 8, 16 s) and at most 5 attempts per 5-minute window
/// counted from the first attempt; the count starts over once the window has passed.
/// </summary>
internal static class DaemonRespawnPolicy
{
    internal const int MaxAttempts = 5;
    private const int WindowMinutes = 5;
    private const int BaseBackoffSeconds = 2;

    /// <summary>
    /// Decides for one observation at <paramref name="now"/>; deterministic, no side effects.
    /// </summary>
    public static RespawnDecision Evaluate(RespawnState state, bool declaredDead, bool operatorStopRequested, DateTime now)
    {
        if (operatorStopRequested) return new RespawnDecision(RespawnAction.Suppressed, state);
        if (!declaredDead) return new RespawnDecision(RespawnAction.NoAction, state);

        if (state.WindowStartedAt is { } windowStart && now - windowStart >= TimeSpan.FromMinutes(WindowMinutes))
            state = RespawnState.Initial;

        if (state.AttemptCount >= MaxAttempts)
            return new RespawnDecision(RespawnAction.MaxAttemptsExceeded, state with { MaxAttemptsSurfaced = true });

        if (state.LastAttemptAt is { } last && now - last < Backoff(state.AttemptCount))
            return new RespawnDecision(RespawnAction.WaitBackoff, state);

        var next = state with
        {
            AttemptCount = state.AttemptCount + 1,
            WindowStartedAt = state.WindowStartedAt ?? now,
            LastAttemptAt = now,
        };
        return new RespawnDecision(RespawnAction.RespawnNow, next);
    }

    /// <summary>Wait after the attempt numbered <paramref name="attemptCount"/>: 2 s · 2^(n-1).</summary>
    private static TimeSpan Backoff(int attemptCount) =>
        TimeSpan.FromSeconds(BaseBackoffSeconds * (1 << Math.Max(0, attemptCount - 1)));
}
