namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Platform-neutral tray menu model. A pure data union of buttons
/// and dividers; it carries no event dispatch.
/// </summary>
public abstract class TrayMenuItem { }

/// <summary>
/// Carries no data; it marks where the menu gets a separator line.
/// </summary>
public sealed class TrayDivider : TrayMenuItem { }

public sealed class TrayButton : TrayMenuItem
{
    public string Label { get; set; } = "";
    /// <summary>
    /// Null means the button has no action.
    /// </summary>
    public string? Action { get; set; }
    public bool Enabled { get; set; } = true;
}
