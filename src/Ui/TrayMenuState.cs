namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Snapshot of everything the tray menu shows; DesktopApp.RefreshTray builds one per refresh.
/// Null members hide their entry (AutostartEnabled null = toggle unavailable).
/// </summary>
public sealed record TrayMenuState(
    string Version,
    UpdateInfo? Update,
    bool? AutostartEnabled,
    ProtectionStatus? Protection,
    SsgUpdateInfo? SsgUpdate,
    MemoryProtectionStatus? MemoryProtection,
    int PendingCount);
