/*
 * Checks the tray menu in two ways: the first test builds menu items straight from a TrayMenuState
 * and maps each action to its label, and the others click real tray items in a running app. The
 * autostart toggle is checked in the private registry subtree's Run key, in desktop-prefs.json and
 * in the item's label after each click. Quit must end the app's message loop and log its telemetry
 * stop.
 */
using System.Text.Json;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Ui;

namespace DalvaLin.Desktop.Tests;

public class TrayActionTests
{
    /// <summary>
    /// Only buttons with an action are mapped; the version header has none.
    /// </summary>
    static Dictionary<string, string> Actions(TrayMenuState s) =>
        Menus.Build(s).OfType<TrayButton>().Where(b => b.Action is not null).ToDictionary(b => b.Action!, b => b.Label);

    [Fact]
    public void MenuShowsOptionalEntriesOnlyWhenTheStateHasThem()
    {
        // The version button is shown disabled; autostart off gives the "Enable" label, and a
        // pending count of 3 gives "3 pending approval(s)".
        var state = new TrayMenuState("1.2.3", new UpdateInfo("2.0.0"), false, new ProtectionStatus(true, true, "protected", 4),
            new SsgUpdateInfo("1.5.0"), new MemoryProtectionStatus(true, true, "tamper"), 3);
        Assert.Contains(Menus.Build(state).OfType<TrayButton>(), b => b.Label == "DalvaLin Desktop v1.2.3" && !b.Enabled);
        var full = Actions(state);
        Assert.Equal("Update to v2.0.0", full["apply-update"]);
        Assert.Equal("Update SSG to v1.5.0", full["apply-ssg-update"]);
        Assert.Equal("Config Guard: protected (4 watched)", full["config-guard"]);
        Assert.Equal("Memory Guard: tamper detected", full["memory-guard"]);
        Assert.Equal("3 pending approval(s)", full["pending-approval"]);
        Assert.Equal("Enable Start at Login", full["autostart-toggle"]);
        Assert.Equal("Quit DalvaLin", full["quit"]);

        // Clearing the update, autostart and SSG update states and setting the pending count to
        // zero drops those four entries, while Quit stays.
        var bare = Actions(state with { Update = null, AutostartEnabled = null, SsgUpdate = null, PendingCount = 0 });
        foreach (var absent in new[] { "apply-update", "apply-ssg-update", "pending-approval", "autostart-toggle" })
            Assert.DoesNotContain(absent, bare.Keys);
        Assert.Contains("quit", bare.Keys);
    }

    [Fact]
    public void StartAtLoginToggledFromTheTrayWritesRunValueAndPrefs()
    {
        using var home = new TestHome();
        using var app = new AppHarness();
        string Label() => app.OnUi(() => app.Get<TrayController>("_tray").Menu.Items.OfType<ToolStripMenuItem>()
            .First(i => (string?)i.Tag == "autostart-toggle").Text);
        // TestHome points the current-user hive at its private subtree, so this reads the Run
        // value written there, never the real user's key.
        object? RunValue() { using var k = home.Registry.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); return k?.GetValue("AlteNia"); }
        bool? Pref() => JsonDocument.Parse(File.ReadAllText(Path.Combine(home.Home, "desktop-prefs.json"))).RootElement.GetProperty("autostart").GetBoolean();

        // Each click flips the state: the first adds the Run value, stores true and relabels to
        // "Disable"; the second removes it, stores false and relabels back.
        Assert.Equal("Enable Start at Login", Label());
        app.ClickTray("autostart-toggle");
        Assert.NotNull(RunValue());
        Assert.True(Pref());
        Assert.Equal("Disable Start at Login", Label());

        app.ClickTray("autostart-toggle");
        Assert.Null(RunValue());
        Assert.False(Pref());
        Assert.Equal("Enable Start at Login", Label());
    }

    [Fact]
    public void QuitFromTheTrayShutsTheAppDown()
    {
        using var home = new TestHome();
        using var app = new AppHarness();
        app.WindowAt<SetupWindow>("_setupWindow", "/setup.html");
        // WaitForExit returns once the message loop has ended after shutdown, within 20 s by
        // default.
        app.ClickTray("quit");
        Assert.True(app.WaitForExit());
        // The telemetry stop is logged with ok=false on this quit path.
        Assert.Contains("telemetry: AppStop ok=false", home.Log());
    }
}
