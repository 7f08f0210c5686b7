/*
 * Checks the small stores the app keeps under the test home: wizard.json, the update announcement
 * record, the debounced window frame file, and the autostart Run value with its preference in
 * desktop-prefs.json. Each test starts from an empty TestHome, and the Run key is read through
 * home.Registry.
 */
using DalvaLin.Desktop.Integration;

namespace DalvaLin.Desktop.Tests;

public class PersistenceTests
{
    /// <summary>
    /// The autostart entry is the value named AlteNia under this key.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void WizardStatePatchesOneFieldAndTreatsUnreadableFilesAsFresh()
    {
        using var home = new TestHome();
        // Each Save patches one field of the stored state, so Profile survives later saves.
        // AuthCompleted reads false once set, while SetupCompleted defaults to false.
        WizardState.Save(s => s.Profile = "dev");
        WizardState.Save(s => s.AuthCompleted = false);
        var s = WizardState.Load();
        Assert.Equal(("dev", (bool?)false, false), (s.Profile, s.AuthCompleted, s.SetupCompleted));
        WizardState.Save(s => s.SetupCompleted = true);
        Assert.True(WizardState.IsComplete());
        Assert.Equal("dev", WizardState.Load().Profile);

        // Invalid JSON and a literal null root both load as a fresh state that is not complete.
        foreach (var body in new[] { "{ not json", "null" })
        {
            File.WriteAllText(Path.Combine(home.Home, "wizard.json"), body);
            var e = WizardState.Load();
            Assert.Equal((null, null, (bool?)null, false), (e.Profile, e.Agent, e.AuthCompleted, e.SetupCompleted));
            Assert.False(WizardState.IsComplete());
        }
    }

    [Fact]
    public void UpdateStateGatesDesktopAndSsgAnnouncementsIndependently()
    {
        using var home = new TestHome();
        // An empty id is not remembered. The version given with a desktop id is not an SSG
        // announcement, and marking either kind leaves the other intact.
        UpdateState.MarkNotified("", "1.0.0");
        Assert.False(UpdateState.AlreadyNotified(""));

        UpdateState.MarkNotified("abc", "1.1.0");
        Assert.True(UpdateState.AlreadyNotified("abc"));
        Assert.False(UpdateState.AlreadyNotified("def"));
        Assert.False(UpdateState.AlreadySsgNotified("1.1.0"));

        UpdateState.MarkSsgNotified("1.5.0");
        Assert.True(UpdateState.AlreadySsgNotified("1.5.0"));
        Assert.True(UpdateState.AlreadyNotified("abc"));
        UpdateState.MarkNotified("def", "1.2.0");
        Assert.True(UpdateState.AlreadySsgNotified("1.5.0"));
    }

    [Fact]
    public void WindowFrameIsSavedAfterTheDebounceAndTinyOrForeignFramesAreIgnored()
    {
        using var home = new TestHome();
        string file = Path.Combine(home.Home, "desktop-window-state.json");
        // The 160x27 frame is too small to keep. The two main frames fall within the debounce, so
        // nothing is written at first and only the last frame lands.
        WindowState.SaveWindowFrame("tiny", new WindowFrame(0, 0, 160, 27));
        WindowState.SaveWindowFrame("main", new WindowFrame(1, 2, 300, 200));
        WindowState.SaveWindowFrame("main", new WindowFrame(10, 20, 800, 600));
        Assert.False(File.Exists(file));
        Wait.Until(() => WindowState.LoadWindowFrame("main") is not null, 5_000, "debounced frame");
        Assert.Equal(new WindowFrame(10, 20, 800, 600), WindowState.LoadWindowFrame("main"));
        Assert.Null(WindowState.LoadWindowFrame("tiny"));

        // A file with another version number is ignored, so a valid-looking frame still loads as
        // null.
        File.WriteAllText(file, """{"version":2,"windows":{"main":{"x":1,"y":2,"width":800,"height":600}}}""");
        Assert.Null(WindowState.LoadWindowFrame("main"));
    }

    [Fact]
    public void AutostartWritesTheRunValueAndPreference()
    {
        using var home = new TestHome();
        // Status takes Enabled from the Run value and Preference from desktop-prefs.json, as the
        // deleted value below shows.
        Autostart.SetEnabled(true);
        using (var run = home.Registry.OpenSubKey(RunKey)!)
            Assert.StartsWith("\"", (string)run.GetValue("AlteNia")!);
        Assert.Contains("\"autostart\": true", File.ReadAllText(Path.Combine(home.Home, "desktop-prefs.json")));
        Assert.Equal((true, (bool?)true), (Autostart.Status().Enabled, Autostart.Status().Preference));

        Autostart.SetEnabled(false);
        using (var run = home.Registry.OpenSubKey(RunKey)!)
            Assert.Null(run.GetValue("AlteNia"));
        Assert.Equal((false, (bool?)false), (Autostart.Status().Enabled, Autostart.Status().Preference));
    }

    [Fact]
    public void AutostartFirstRunNotifiesUntilChosenAndReArmsALostRunValue()
    {
        using var home = new TestHome();
        // With no choice made yet, EnsureFirstRun asks for a notification and writes no prefs
        // file.
        var (notify, status) = Autostart.EnsureFirstRun();
        Assert.True(notify);
        Assert.Null(status.Preference);
        Assert.False(File.Exists(Path.Combine(home.Home, "desktop-prefs.json")));

        Autostart.SetEnabled(true);
        // The preference is still true after the value is deleted, so EnsureFirstRun restores the
        // value and no longer asks to notify.
        using (var run = home.Registry.OpenSubKey(RunKey, writable: true)!)
            run.DeleteValue("AlteNia");
        Assert.False(Autostart.Status().Enabled);
        (notify, status) = Autostart.EnsureFirstRun();
        Assert.False(notify);
        Assert.True(status.Enabled);
        Assert.True(Autostart.Status().Enabled);

        // The notification flag is stored apart from the preference, and marking it leaves
        // Preference true.
        Assert.False(Autostart.AlreadyNotified());
        Autostart.MarkNotified();
        Assert.True(Autostart.AlreadyNotified());
        Assert.Equal((bool?)true, Autostart.Status().Preference);
    }
}
