namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Whether the tray icon should pulse: while any approval is pending.
/// </summary>
public static class TrayPulse
{
    public static bool ShouldPulse(int pendingCount) => pendingCount > 0;
}
