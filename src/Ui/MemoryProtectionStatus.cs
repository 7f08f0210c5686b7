/*
 * Turns raw Memory Guard fields into a tamper flag and a one-line badge label.
 */
namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Badge-state projection of the Memory Guard state, identical in
/// shape to <see cref="ProtectionStatus"/>.
/// </summary>
public sealed record MemoryProtectionStatus(
    bool   Present           = false,
    bool   Enabled           = false,
    string Status            = "",
    int    ProtectedFileCount = 0,
    int    DriftOpenCount     = 0,
    int    DriftCriticalOpen  = 0,
    long   LastEventAt        = 0L)
{
    /// <summary>
    /// Any open critical drift counts as tamper even if Status says "protected", but only when the
    /// guard is present and enabled.
    /// </summary>
    public bool IsTamper =>
        Present && Enabled && (Status == "tamper" || DriftCriticalOpen > 0);

    /// <summary>
    /// The first matching check wins. For example, Present, Enabled, Status "attention" and
    /// DriftOpenCount 3 give "3 change(s) to review". An unrecognized status falls through to
    /// unknown.
    /// </summary>
    public string BadgeLabel()
    {
        if (!Present)                       return "Memory Guard: status unknown";
        if (!Enabled || Status == "disabled") return "Memory Guard: off";
        if (Status == "tamper" || DriftCriticalOpen > 0) return "Memory Guard: tamper detected";
        if (Status == "attention")
            return DriftOpenCount <= 0
                ? "Memory Guard: changes to review"
                : $"Memory Guard: {DriftOpenCount} change(s) to review";
        if (Status == "stale")              return "Memory Guard: re-checking...";
        if (Status == "protected")          return $"Memory Guard: protected ({ProtectedFileCount} watched)";
        return "Memory Guard: status unknown";
    }
}
