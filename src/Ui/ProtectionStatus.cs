namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Badge-state projection of the Config Guard protection state. The
/// badge is chosen in order: unknown (not present) &gt; off &gt; tamper
/// &gt; attention &gt; stale &gt; protected.
/// </summary>
public sealed record ProtectionStatus(
    bool   Present           = false,
    bool   Enabled           = false,
    string Status            = "",
    int    ProtectedFileCount = 0,
    int    DriftOpenCount     = 0,
    int    DriftCriticalOpen  = 0,
    long   LastEventAt        = 0L)
{
    /// <summary>
    /// Matches the tamper branch of BadgeLabel only when the guard is present and enabled; a
    /// disabled guard showing critical drift is "off", not tamper.
    /// </summary>
    public bool IsTamper =>
        Present && Enabled && (Status == "tamper" || DriftCriticalOpen > 0);

    public string BadgeLabel()
    {
        // The checks run in priority order, so critical drift reads as tamper even when Status is
        // "attention" or "protected".
        if (!Present)                       return "Config Guard: status unknown";
        if (!Enabled || Status == "disabled") return "Config Guard: off";
        if (Status == "tamper" || DriftCriticalOpen > 0) return "Config Guard: tamper detected";
        if (Status == "attention")
            return DriftOpenCount <= 0
                ? "Config Guard: changes to review"
                : $"Config Guard: {DriftOpenCount} change(s) to review";
        if (Status == "stale")              return "Config Guard: re-checking...";
        if (Status == "protected")          return $"Config Guard: protected ({ProtectedFileCount} watched)";
        // Any Status string not matched above, including an empty one, shows as unknown.
        return "Config Guard: status unknown";
    }
}
