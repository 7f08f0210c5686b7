namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Banner-state projection of an available desktop update.
/// </summary>
public sealed record UpdateInfo(string Version);
