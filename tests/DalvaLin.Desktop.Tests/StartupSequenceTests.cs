/*
 * Runs the whole startup through AppHarness in a fresh TestHome and reads the setupStatus messages
 * pushed to the setup window. A first run without a licence stops at welcome; a completed wizard
 * with ssg on PATH goes on to the daemon and ends at license-required; with ssg off PATH it ends
 * at ssg-not-found with no daemon handles.
 */
using DalvaLin.Desktop.Daemon;
using DalvaLin.Desktop.Integration;
using DalvaLin.Desktop.Ui;

namespace DalvaLin.Desktop.Tests;

public class StartupSequenceTests
{
    [Fact]
    public void FirstRunWithoutLicenceShowsTheWelcomeStage()
    {
        using var home = new TestHome();
        using var app = new AppHarness();
        var setup = app.WindowAt<SetupWindow>("_setupWindow", "/setup.html");
        var welcome = Page.WaitForStage(app, setup, "welcome");
        // The welcome stage is reported with status "error".
        Assert.Equal("error", welcome.GetProperty("status").GetString());
        home.WaitForLog("startup-gate: wizard incomplete and no valid license");
    }

    [Fact]
    public void CompletedWizardEndsAtLicenceRequiredBecauseServeRefuses()
    {
        using var home = new TestHome();
        // The completed flag must be saved before the harness starts the app, which reads it
        // during startup.
        WizardState.Save(s => s.SetupCompleted = true);
        using var app = new AppHarness();
        var setup = app.WindowAt<SetupWindow>("_setupWindow", "/setup.html");
        var status = Page.WaitForStage(app, setup, "license-required");
        Assert.Equal("https://billing.product.example/start-checkout", status.GetProperty("subscribeUrl").GetString());
        Assert.Contains("Pro license required", home.Log());
    }

    [Fact]
    public void CompletedWizardWithoutSsgAnywhereEndsAtSsgNotFound()
    {
        using var home = new TestHome(ssgOnPath: false);
        WizardState.Save(s => s.SetupCompleted = true);
        using var app = new AppHarness();
        var setup = app.WindowAt<SetupWindow>("_setupWindow", "/setup.html");
        var status = Page.WaitForStage(app, setup, "ssg-not-found");
        Assert.Equal("error", status.GetProperty("status").GetString());
        // The daemon handles field stays null, because no daemon was started.
        Assert.Null(app.Get<DaemonHandles?>("_daemonHandles"));
    }
}
