/*
 * Drives the setup page's RPC methods through a running DesktopApp in a fresh TestHome, with each
 * call posted into the setup window's WebView2 and matched to its response by id. The first test
 * reads the startup stage, the app version and the auth state, and hands a subscribe URL to the
 * host. The second submits a token and then a subscription activation, and checks that both are
 * turned back to license-required without leaking the token or writing a licence file.
 */
using DalvaLin.Desktop.Ui;

namespace DalvaLin.Desktop.Tests;

public class SetupPageTests
{
    [Fact]
    public void SetupPageReadsStatusAndAppInfoAndHandsTheSubscribeUrlToTheHost()
    {
        using var home = new TestHome();
        using var app = new AppHarness();
        var setup = app.WindowAt<SetupWindow>("_setupWindow", "/setup.html");

        // getStartupStatus returns the current status when asked, so no pushed setupStatus message
        // has to be awaited first.
        Assert.Equal("welcome", Page.Rpc(app, setup, "getStartupStatus").GetProperty("stage").GetString());
        Assert.Equal(AppInfo.Version, Page.Rpc(app, setup, "getAppInfo").GetProperty("version").GetString());

        // A direct install opens the URL externally (here no opener may exist, which is only logged);
        // a loopback address keeps any opener off the network.
        var url = "http://127.0.0.1:9/start-checkout";
        Assert.True(Page.Rpc(app, setup, "openSubscribeUrl", new { url }).GetProperty("ok").GetBoolean());
        home.WaitForLog("openSubscribeUrl: " + url);
        // Opening the subscribe URL signs nothing in, so the auth state is still not-authed.
        Assert.Equal("not-authed", Page.Rpc(app, setup, "getInitialAuthState").GetProperty("state").GetString());
    }

    [Fact]
    public void SignInWithTokenAndActivateAreRefusedBackToLicenceRequired()
    {
        using var home = new TestHome();
        using var app = new AppHarness();
        var setup = app.WindowAt<SetupWindow>("_setupWindow", "/setup.html");
        Page.WaitForStage(app, setup, "welcome");
        // A status without a message yields "", so the StartsWith checks below never throw on a
        // missing property.
        string Message(System.Text.Json.JsonElement s) => s.TryGetProperty("message", out var m) ? m.GetString()! : "";

        Page.Rpc(app, setup, "signInWithToken", new { token = "install-token-0123" });
        Assert.Equal("Activation failed. Check the token and try again.", Message(Page.WaitForStage(app, setup, "license-required")));
        // Log() joins every file under the home's logs folder, so the token must be absent from
        // all of them.
        Assert.DoesNotContain("install-token-0123", home.Log());

        Page.Rpc(app, setup, "activateSubscription");
        System.Text.Json.JsonElement status = default;
        // WaitForStage returns the newest license-required status, which can still be the token
        // refusal, so this polls until that status carries the activation refusal text.
        Wait.Until(() => Message(status = Page.WaitForStage(app, setup, "license-required")).StartsWith("Subscription not detected yet"),
            60_000, "activate refusal");
        Assert.Contains("licence refresh refused", Message(status));
        Assert.Equal(ActivateRetryFlow.SubscribeUrl, status.GetProperty("subscribeUrl").GetString());
        Assert.False(File.Exists(Path.Combine(home.Home, "license.jwt")));
    }
}
