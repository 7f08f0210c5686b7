using DalvaLin.Desktop.Integration;
using DalvaLin.Desktop.Ui;

namespace DalvaLin.Desktop.Tests;

public class SecondLaunchTests
{
    [Fact]
    public void SecondLaunchForwardsActivateLinkAndRulesFileToTheFirst()
    {
        using var home = new TestHome();
        using var app = new AppHarness();
        var setup = app.WindowAt<SetupWindow>("_setupWindow", "/setup.html");
        Page.WaitForStage(app, setup, "welcome");
        var rules = Path.Combine(home.Profile, "team.rules");
        File.WriteAllText(rules, "# rules\n");
        // JWT-shaped ({"alg":"none"}.{"tier":"free"}.sig), so it goes to `auth activate`; not a pro licence.
        const string token = "eyJhbGciOiJub25lIn0.eyJ0aWVyIjoiZnJlZSJ9.c2ln";

        // What Program.Main does when it is not the primary instance.
        SingleInstance.ForwardArgsToPrimary(new[] { "dalvalin://activate?license=" + token, rules });
        home.WaitForLog("[single-instance] received forwarded argv (2 item(s))");
        home.WaitForLog("open-url received (dalvalin://activate deep link, license length=" + token.Length + ")");
        home.WaitForLog("signInWithToken: running ssg auth activate --license");
        home.WaitForLog("open-file received: " + rules);
        // The stand-in licence service refuses, so sign-in lands on license-required.
        Wait.Until(() => Page.Statuses(app, setup).Any(s => s.GetProperty("stage").GetString() == "license-required"
            && s.GetProperty("message").GetString()!.StartsWith("Activation failed")), 60_000, "Activation failed status");
    }
}
