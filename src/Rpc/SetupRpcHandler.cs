using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Rpc;

/// <summary>
/// setup-mode RPCs — visible while the window is parked on /setup.html during
/// a first-run failure (paywall, auth-expired, network error). The renderer
/// uses these to drive the startup retry/sign-in flow without exposing the
/// broader app API.
/// </summary>
public sealed class SetupRpcHandler
{
    private readonly ISetupHost _host;
    public SetupRpcHandler(ISetupHost host) { _host = host; }

    public void Register(IRpcRegistrar reg)
    {
        reg.Register("retryStartup", (p) =>
        {
            Logging.Log("retryStartup requested");
            // The retry runs detached so the RPC returns at once. The continuation only logs
            // faults, since nothing awaits the task and the renderer always gets ok=true.
            _ = _host.RetryStartupAsync().ContinueWith(t =>
            {
                if (t.IsFaulted) Logging.Log("retry failed: " + t.Exception?.GetBaseException().Message);
            }, TaskContinuationOptions.OnlyOnFaulted);
            // This ok means the request was accepted, not that startup succeeded; the renderer
            // must read the outcome through getStartupStatus.
            return Task.FromResult<object?>(new { ok = true });
        });

        reg.Register("openStartupLog", (_) =>
        {
            _host.OpenStartupLog();
            return Task.FromResult<object?>(new { ok = true });
        });

        reg.Register("getStartupStatus", (_) =>
        {
            // Returns whatever the host holds now, which may be null before any attempt has
            // finished.
            return Task.FromResult<object?>(_host.LastStatus);
        });

        // App version for WhatsNewCard caption ("Since <version>").
        reg.Register("getAppInfo", (_) =>
        {
            return Task.FromResult<object?>(new { version = _host.Version });
        });

        // Kick off the browser checkout flow. Default URL is the production beta
        // checkout; the success page bounces back to `dalvalin://auth/callback`.
        reg.Register("openSubscribeUrl", (p) =>
        {
            // Used when params are not an object, lack a string "url", or hold only whitespace.
            var url = "https://billing.vendor.example/start-checkout";
            try
            {
                // Every shape check runs before GetString, so an absent or non-string value leaves
                // the default in place instead of throwing.
                if (p.ValueKind == JsonValueKind.Object &&
                    p.TryGetProperty("url", out var u) &&
                    u.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(u.GetString()))
                {
                    url = u.GetString()!;
                }
            }
            catch { /* fall back to default */ }
            Logging.Log("openSubscribeUrl: " + url);
            // The URL supplied by the renderer goes to the host as given; only emptiness is
            // checked here.
            _host.OpenExternalUrl(url);
            return Task.FromResult<object?>(new { ok = true });
        });

        reg.Register("signInAndRetry", (p) =>
        {
            Logging.Log("signInAndRetry requested");
            _ = _host.SignInAndRetryAsync().ContinueWith(t =>
            {
                if (t.IsFaulted) Logging.Log("signInAndRetry failed: " + t.Exception?.GetBaseException().Message);
            }, TaskContinuationOptions.OnlyOnFaulted);
            return Task.FromResult<object?>(new { ok = true });
        });

        // SignInView pre-flight: returns whether the user already has tokens
        // saved from a previous launch. If they do AND have an active sub, the
        // renderer short-circuits the sign-in page and goes straight to startup.
        reg.Register("getInitialAuthState", (_) =>
        {
            var state = _host.GetInitialAuthState();
            // Any state besides the two authed values, including values added later, maps to
            // "not-authed".
            var label = state switch
            {
                InitialAuthState.AuthedWithSub => "authed-with-sub",
                InitialAuthState.AuthedNoSub => "authed-no-sub",
                _ => "not-authed",
            };
            Logging.Log("getInitialAuthState: " + label);
            return Task.FromResult<object?>(new { state = label });
        });

        // activateSubscription: called by the paywall "Activate" button; the
        // host activates the account and then re-runs the startup flow.
        reg.Register("activateSubscription", (p) =>
        {
            Logging.Log("activateSubscription requested");
            _ = _host.ActivateAndRetryAsync().ContinueWith(t =>
            {
                if (t.IsFaulted) Logging.Log("activateSubscription failed: " + t.Exception?.GetBaseException().Message);
            }, TaskContinuationOptions.OnlyOnFaulted);
            return Task.FromResult<object?>(new { ok = true });
        });

        // signInWithToken: paste-based token entry from the SignInView. Stores
        // the tokens (accessToken + refreshToken) and runs the startup gate.
        reg.Register("signInWithToken", (p) =>
        {
            // An empty token is still passed to the host when params are missing or blank.
            string token = "";
            try
            {
                if (p.ValueKind == JsonValueKind.Object &&
                    p.TryGetProperty("token", out var t) &&
                    t.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(t.GetString()))
                {
                    token = t.GetString()!;
                }
            }
            catch { /* token stays empty */ }
            // Only the length is logged so the token itself never reaches the log.
            Logging.Log($"signInWithToken requested (token length={token.Length})");
            // The token is sent without being trimmed, so surrounding whitespace stays part of it.
            _ = _host.SignInWithTokenAndRetryAsync(token).ContinueWith(t =>
            {
                if (t.IsFaulted) Logging.Log("signInWithToken failed: " + t.Exception?.GetBaseException().Message);
            }, TaskContinuationOptions.OnlyOnFaulted);
            return Task.FromResult<object?>(new { ok = true });
        });
    }
}
