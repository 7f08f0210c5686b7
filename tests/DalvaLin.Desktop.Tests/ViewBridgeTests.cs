/*
 * Tests ViewBridge, the JSON message channel between a WebView2 page and .NET handlers, along with
 * the origin, permission and missing-runtime checks around it. The bridge test builds a real
 * WebView2 through UiThread and registers handlers. It then plays the page's side with
 * PostWebMessageFromPage and reads the replies from MessagesPostedToPage. Every call goes through
 * UiThread.Run because the control must be used on the thread that created it. The theories call
 * the static policy functions directly with plain inputs.
 */
using System.Text.Json;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Ui;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DalvaLin.Desktop.Tests;

public class ViewBridgeTests
{
    /// <summary>
    /// Serializes an object's properties sorted by ordinal name, so an expected JSON string matches
    /// whatever order the bridge wrote them in.
    /// </summary>
    static string Sorted(JsonElement e) =>
        JsonSerializer.Serialize(e.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal).ToDictionary(p => p.Name, p => p.Value));

    [Fact]
    public void BridgeAnswersRequestsFromItsOwnOriginOnly()
    {
        using var home = new TestHome();
        var (web, bridge) = UiThread.Run(() =>
        {
            var w = new WebView2();
            // Blocks until initialization finishes on the UI thread, so CoreWebView2 exists before
            // handlers are attached and navigation starts.
            w.EnsureCoreWebView2Async().GetAwaiter().GetResult();
            var b = new ViewBridge(w);
            b.Register("echo", p => Task.FromResult<object?>(new { EchoedValue = p.GetProperty("v").GetInt32() }));
            // This handler throws, to show that the exception's message reaches the page as the
            // error.
            b.Register("boom", _ => throw new InvalidOperationException("kaboom"));
            b.Attach();
            // The bridge answers only this virtual-host origin.
            w.CoreWebView2.Navigate("https://app.dalvalin.local/x");
            return (w, b);
        });
        try
        {
            // Each send returns every message posted to the page so far. Last() is therefore the
            // newest reply, and Count is the running total of replies.
            List<JsonElement> Send(string json) => UiThread.Run(() =>
            {
                web.CoreWebView2.PostWebMessageFromPage(json);
                return web.CoreWebView2.MessagesPostedToPage.Select(m => JsonDocument.Parse(m).RootElement.Clone()).ToList();
            });
            string Req(int id, string method) => $$"""{"type":"rpc-request","id":{{id}},"method":"{{method}}","params":{"v":5} }""";

            var ok = Send(Req(7, "echo")).Last();
            // The handler's PascalCase result property comes back camelCased, inside an
            // rpc-response with ok set to true.
            Assert.Equal("""{"id":7,"ok":true,"result":{"echoedValue":5},"type":"rpc-response"}""", Sorted(ok));
            var thrown = Send(Req(8, "boom")).Last();
            Assert.Equal((8, false, "kaboom"), (thrown.GetProperty("id").GetInt32(), thrown.GetProperty("ok").GetBoolean(), thrown.GetProperty("error").GetString()));
            // A method with no registered handler still gets a reply, with ok set to false.
            var unknown = Send(Req(9, "nope")).Last();
            Assert.Equal((false, "No handler for method: nope"), (unknown.GetProperty("ok").GetBoolean(), unknown.GetProperty("error").GetString()));

            // Messages that are not rpc-requests, not objects or not JSON get no reply, so the
            // count stays at the three replies above.
            foreach (var silent in new[] { """{"type":"rpc-message","id":10}""", "[1]", "\"text\"", "{not json" })
                Assert.Equal(3, Send(silent).Count);

            // After navigating away, requests from a foreign origin are ignored, including
            // requests from a loopback address.
            foreach (var foreign in new[] { "https://evil.example/", "http://127.0.0.1:1/" })
            {
                UiThread.Run(() => web.CoreWebView2.Navigate(foreign));
                Assert.Equal(3, Send(Req(11, "echo")).Count);
            }

            // A push from .NET arrives as an rpc-message carrying name and payload. Sending "[]"
            // draws no reply and only reads the queue.
            UiThread.Run(() => bridge.SendMessage("setupStatus", new { StageName = "welcome" }));
            var push = Send("[]").Last();
            Assert.Equal("""{"name":"setupStatus","payload":{"stageName":"welcome"},"type":"rpc-message"}""", Sorted(push));
        }
        finally { UiThread.Run(() => web.Dispose()); }
    }

    /// <summary>
    /// An allowed origin must be https on exactly app.dalvalin.local, with case ignored. Lookalike
    /// hosts, the name inside a path, other schemes, and relative, empty or null sources are
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("https://app.dalvalin.local/setup.html", true)]
    [InlineData("HTTPS://APP.DALVALIN.LOCAL/x?y=1", true)]
    [InlineData("http://app.dalvalin.local/setup.html", false)]
    [InlineData("https://app.dalvalin.local.evil.example/", false)]
    [InlineData("https://evil.example/app.dalvalin.local", false)]
    [InlineData("http://127.0.0.1:47821/", false)]
    [InlineData("about:blank", false)]
    [InlineData("setup.html", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void OnlyTheAppsVirtualHostOverHttpsIsAnAllowedOrigin(string? source, bool allowed) =>
        Assert.Equal(allowed, ViewBridge.IsAllowedMessageOrigin(source));

    [Theory]
    [InlineData(CoreWebView2PermissionKind.Notifications, "http://127.0.0.1:47821/", CoreWebView2PermissionState.Allow)]
    [InlineData(CoreWebView2PermissionKind.Notifications, "http://localhost:47821/dash", CoreWebView2PermissionState.Allow)]
    [InlineData(CoreWebView2PermissionKind.Notifications, "http://127.0.0.1:47822/", CoreWebView2PermissionState.Default)]
    [InlineData(CoreWebView2PermissionKind.Notifications, "https://127.0.0.1:47821/", CoreWebView2PermissionState.Default)]
    [InlineData(CoreWebView2PermissionKind.Notifications, "http://evil.example:47821/", CoreWebView2PermissionState.Default)]
    [InlineData(CoreWebView2PermissionKind.Camera, "http://127.0.0.1:47821/", CoreWebView2PermissionState.Default)]
    [InlineData(CoreWebView2PermissionKind.Notifications, null, CoreWebView2PermissionState.Default)]
    public void PermissionPolicyAllowsOnlyDashboardNotifications(CoreWebView2PermissionKind kind, string? uri, CoreWebView2PermissionState expected) =>
        Assert.Equal(expected, WebViewPermissionPolicy.Decide(kind, uri is null ? null : new Uri(uri), 47821));

    /// <summary>
    /// This test-local type has the runtime exception's name, so IsRuntimeMissing must recognise
    /// that exception by its name.
    /// </summary>
    sealed class WebView2RuntimeNotFoundException : Exception { }

    /// <summary>
    /// These count as a missing runtime: a FileNotFoundException that mentions the WebView2 runtime
    /// or names the WebView2 Core DLL, and a DllNotFoundException for WebView2Loader. Either also
    /// counts when nested as an inner exception or as a later member of an AggregateException.
    /// Unrelated files or DLLs do not count, nor does a plain error that only mentions WebView2.
    /// </summary>
    [Theory]
    [InlineData("named", true)]
    [InlineData("file-message", true)]
    [InlineData("file-name", true)]
    [InlineData("loader-dll", true)]
    [InlineData("inner", true)]
    [InlineData("aggregate-second", true)]
    [InlineData("other-file", false)]
    [InlineData("other-dll", false)]
    [InlineData("unrelated", false)]
    public void RuntimeMissingIsFoundAnywhereInTheExceptionChain(string kind, bool missing)
    {
        Exception error = kind switch
        {
            "named" => new WebView2RuntimeNotFoundException(),
            "file-message" => new FileNotFoundException("Could not find the WebView2 runtime"),
            "file-name" => new FileNotFoundException("not found", @"C:\x\Microsoft.Web.WebView2.Core.dll"),
            "loader-dll" => new DllNotFoundException("Unable to load DLL 'WebView2Loader.dll'"),
            "inner" => new InvalidOperationException("init failed", new Exception("wrapped", new WebView2RuntimeNotFoundException())),
            "aggregate-second" => new AggregateException(new IOException("disk"), new DllNotFoundException("WebView2Loader")),
            "other-file" => new FileNotFoundException("not found", "settings.json"),
            "other-dll" => new DllNotFoundException("Unable to load DLL 'libfoo'"),
            _ => new InvalidOperationException("WebView2 navigation failed"),
        };
        Assert.Equal(missing, WebView2Runtime.IsRuntimeMissing(error));
    }
}
