namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Banner-state projection of an available SSG update. Parallel to
/// <see cref="UpdateInfo"/> but separate: the SSG release line is
/// independent of the desktop app version.
/// </summary>
public sealed record SsgUpdateInfo(string Version);
