/*
 * Drives the setup wizard end to end through AppHarness. The setup window reaches its welcome
 * stage, a tray click opens the wizard, and Page.Rpc calls wizard methods over the window's bridge
 * as the page would. The test walks through choosing a profile, detecting agents, a refused
 * browser sign-in, and planning and installing a project. Finishing closes the wizard, saves
 * SetupCompleted and moves the setup window on to license-required by way of starting the daemon.
 * Files created in the TestHome profile steer detection.
 */
using System.Text.Json;
using DalvaLin.Desktop.Integration;
using DalvaLin.Desktop.Rpc;
using DalvaLin.Desktop.Ui;

namespace DalvaLin.Desktop.Tests;

public class WizardPageTests
{
    [Fact]
    public void TheTrayOpensTheWizardWhichWalksToAnInstalledProjectAndRestartsStartup()
    {
        using var home = new TestHome();
        using var app = new AppHarness();
        var setup = app.WindowAt<SetupWindow>("_setupWindow", "/setup.html");
        Page.WaitForStage(app, setup, "welcome");
        app.ClickTray("wizard");
        var wizard = app.WindowAt<WizardWindow>("_wizardWindow", "/views/wizard/index.html");
        JsonElement Rpc(string method, object? p = null) => Page.Rpc(app, wizard, method, p);

        // The chosen profile is stored and read back through getWizardState.
        Rpc("setProfile", new { profile = "developer" });
        Assert.Equal("developer", Rpc("getWizardState").GetProperty("profile").GetString());

        // Creating a .claude directory in the profile makes claude-code detected, while cursor,
        // with nothing created, is not.
        Directory.CreateDirectory(Path.Combine(home.Profile, ".claude"));
        var agents = Rpc("listAgents").GetProperty("agents").EnumerateArray().ToDictionary(a => a.GetProperty("id").GetString()!, a => a.GetProperty("detected").GetBoolean());
        Assert.True(agents["claude-code"]);
        Assert.False(agents["cursor"]);
        Assert.True(Rpc("getAgentToggles", new { agentId = "claude-code" }).GetProperty("resolved").GetProperty("hooks").GetProperty("claude-code-hook").GetBoolean());

        var opened = new List<string>();
        // Captures URLs instead of opening a browser. It is reset to null in finally so later
        // tests are not affected.
        SsgCli.BrowserOpener = opened.Add;
        try
        {
            // Sign-in fails, but the device-code page was still opened exactly once.
            var auth = Rpc("cliAuthBrowser");
            Assert.False(auth.GetProperty("ok").GetBoolean());
            Assert.Contains("sign-in refused", auth.GetProperty("error").GetString());
            Assert.StartsWith("https://accounts.product.example/device?code=", Assert.Single(opened));
        }
        finally { SsgCli.BrowserOpener = null; }
        // Skipping sign-in leaves authCompleted false.
        Rpc("skipAuth");
        Assert.False(Rpc("getWizardState").GetProperty("authCompleted").GetBoolean());

        Assert.Equal(home.Profile, Rpc("getDefaultProjectDir").GetProperty("defaultDir").GetString());
        Assert.Contains(Rpc("listHubRulesets", new { query = "node" }).GetProperty("rulesets").EnumerateArray(),
            r => r.GetProperty("id").GetString() == "node-supply-chain");

        var project = Path.Combine(home.Profile, "project");
        Directory.CreateDirectory(project);
        // The package.json file makes smart detection choose node-supply-chain, which the plan's
        // smartDetection then lists.
        File.WriteAllText(Path.Combine(project, "package.json"), "{}");
        // Without noSmart both the plan and the install run smart detection, so the preview matches the install.
        var choices = new { projectDir = project, client = "claude-code", hubRulesets = new[] { "node-supply-chain" } };
        // Planning writes nothing, and the config entry's contentSample is kept to compare with
        // the installed file.
        var plan = Rpc("getInitPlan", choices).GetProperty("plan");
        var configPlan = plan.GetProperty("files").EnumerateArray().Single(f => f.GetProperty("path").GetString() == ".ssg/config.json");
        Assert.False(File.Exists(Path.Combine(project, ".ssg", "config.json")));

        // The install reports the hub ruleset it added, writes the client's settings file and
        // copies the ruleset into the home's rules directory.
        var install = Rpc("runInstall", choices);
        Assert.True(install.GetProperty("ok").GetBoolean(), install.ToString());
        Assert.Equal("node-supply-chain", Assert.Single(install.GetProperty("hubInstalled").EnumerateArray()).GetString());
        // What the plan previewed is what the install wrote.
        Assert.Equal(configPlan.GetProperty("contentSample").GetString(), File.ReadAllText(Path.Combine(project, ".ssg", "config.json")).TrimEnd('\n'));
        Assert.Contains("node-supply-chain", plan.GetProperty("smartDetection").GetProperty("rulesets").EnumerateArray().Select(r => r.GetString()));
        Assert.True(File.Exists(Path.Combine(project, ".claude", "settings.json")));
        Assert.True(File.Exists(Path.Combine(home.Home, "rules", "node-supply-chain.rules")));

        // finishWizard closes the wizard window before its response could be posted, so the page only sends it.
        app.OnUi(() => wizard.Web.CoreWebView2.PostWebMessageFromPage("{\"type\":\"rpc-request\",\"id\":1,\"method\":\"finishWizard\",\"params\":{}}"));
        // Waits up to 30 seconds for the app to clear its wizard window field.
        Wait.Until(() => app.OnUi(() => app.Get<WizardWindow?>("_wizardWindow")) is null, 30_000, "wizard window closed");
        Assert.True(WizardState.Load().SetupCompleted);
        // The setup window passes through starting-daemon on its way to license-required.
        Page.WaitForStage(app, setup, "license-required");
        Assert.Contains(Page.Statuses(app, setup), s => s.GetProperty("status").GetString() == "starting-daemon");
    }
}
