namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Builds the platform-neutral tray menu model from a <see cref="TrayMenuState"/>, and plans how
/// the main window is shown. Every action string is one DesktopApp.HandleAppAction handles.
/// </summary>
public static class Menus
{
    /// <summary>
    /// The tray menu, top to bottom: version label, updates, guard badges and pending approvals,
    /// dashboard entries, tools, Start at Login, links, about and quit, with dividers between groups.
    /// </summary>
    public static IReadOnlyList<TrayMenuItem> Build(TrayMenuState state)
    {
        var items = new List<TrayMenuItem>
        {
            new TrayButton { Label = $"DalvaLin Desktop v{state.Version}", Enabled = false },
        };

        // Update entries appear only when there is something to apply.
        if (state.Update is { } update)
            items.Add(Button($"Update to v{update.Version}", "apply-update"));
        if (state.SsgUpdate is { } ssgUpdate)
            items.Add(Button($"Update SSG to v{ssgUpdate.Version}", "apply-ssg-update"));
        items.Add(new TrayDivider());

        // A missing status renders as "status unknown" through the default record.
        items.Add(Button((state.Protection ?? new ProtectionStatus()).BadgeLabel(), "config-guard"));
        items.Add(Button((state.MemoryProtection ?? new MemoryProtectionStatus()).BadgeLabel(), "memory-guard"));
        if (state.PendingCount > 0)
            items.Add(Button($"{state.PendingCount} pending approval(s)", "pending-approval"));
        items.Add(new TrayDivider());

        items.Add(Button("Open DalvaLin", "open"));
        items.Add(Button("Workspace", "workspace"));
        items.Add(Button("Plugins", "plugins"));
        items.Add(Button("Reload Dashboard", "reload"));
        items.Add(new TrayDivider());

        items.Add(Button("Setup Wizard...", "wizard"));
        items.Add(Button("Send Feedback", "feedback"));
        items.Add(Button("Open Logs", "logs"));
        // The toggle is absent when the state could not be read (packaged builds, failures).
        if (state.AutostartEnabled is { } autostart)
            items.Add(Button(autostart ? "Disable Start at Login" : "Enable Start at Login", "autostart-toggle"));
        items.Add(new TrayDivider());

        items.Add(Button("Website", "site"));
        items.Add(Button("Documentation", "docs"));
        items.Add(Button("Privacy Policy", "privacy"));
        items.Add(Button("Delete Account...", "delete-account"));
        items.Add(new TrayDivider());

        items.Add(Button("About DalvaLin Desktop", "about"));
        items.Add(Button("Quit DalvaLin", "quit"));
        return items;
    }

    /// <summary>
    /// "create" when no main window exists, "navigate" when one exists and a path was asked for,
    /// otherwise "focus" (bring the existing window forward as it is).
    /// </summary>
    public static string PlanMainWindow(bool hasExistingWindow, string path)
    {
        if (!hasExistingWindow) return "create";
        return string.IsNullOrEmpty(path) ? "focus" : "navigate";
    }

    static TrayButton Button(string label, string action) => new() { Label = label, Action = action };
}
