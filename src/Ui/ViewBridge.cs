using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Rpc;

namespace DalvaLin.Desktop.Ui;

/// <summary>
/// WebView2 message bridge between a hosted page and its registered request handlers.
///
/// Inbound: the page <c>postMessage</c>s a <c>RpcRequest</c> envelope
///   <c>{type:"rpc-request",id,method,params}</c>; we route <c>method</c> to its registered handler,
///   run it, and post back <c>RpcResponse</c> <c>{type:"rpc-response",id,ok,result|error}</c> or a
///   push message <c>{type:"rpc-message",name,payload}</c>.
/// </summary>
public sealed class ViewBridge : IRpcRegistrar
{
    private readonly WebView2 _web;
    /// <summary>
    /// Keyed by method name; registering the same name again replaces the earlier handler.
    /// </summary>
    private readonly Dictionary<string, Func<JsonElement, Task<object?>>> _handlers = new();
    private bool _attached;

    public ViewBridge(WebView2 web)
    {
        _web = web;
    }

    public void Register(string method, Func<JsonElement, Task<object?>> handler)
    {
        _handlers[method] = handler;
    }

    /// <summary>
    /// Subscribe to the page's messages, right away if the WebView2 core is ready, otherwise once its
    /// initialization succeeds. Idempotent.
    /// </summary>
    public void Attach()
    {
        if (_attached) return;
        if (_web.CoreWebView2 is null)
        {
            // The core is not ready yet, so attaching is deferred; if initialization fails no
            // handler is ever subscribed.
            _web.CoreWebView2InitializationCompleted += (_, e) =>
            {
                if (e.IsSuccess) AttachCore();
            };
            return;
        }
        AttachCore();
    }

    private void AttachCore()
    {
        if (_attached) return;
        _web.CoreWebView2!.WebMessageReceived += OnWebMessageReceived;
        _attached = true;
    }

    // The only origin allowed to drive the bridge — the app's own virtual host we serve. A frame/page
    // navigated to an off-origin URL still postMessages up to us; we refuse to act on it, so a page
    // that somehow leaves our origin can't reach handlers.
    internal static bool IsAllowedMessageOrigin(string? source)
    {
        // Null, empty or relative sources fail to parse and are refused.
        if (!Uri.TryCreate(source, UriKind.Absolute, out Uri? uri)) return false;
        return string.Equals(uri.Host, WebHost.VirtualHost, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// async void because it is an event handler: anything thrown after the first await is not
    /// observed by a caller, so every failure below is caught and logged here.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Defense in depth: act only on messages from our own origin.
        if (!IsAllowedMessageOrigin(e.Source))
        {
            Logging.Log($"ViewBridge: dropped web message from disallowed origin: {e.Source}");
            return;
        }

        string json;
        try { json = e.WebMessageAsJson; }
        catch (Exception ex) { Logging.Log($"ViewBridge: failed to read web message: {ex}"); return; }

        JsonElement root;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Clone detaches the element from the document, which is disposed at the end of this
            // block; without it every later read of root would fail.
            root = doc.RootElement.Clone();
        }
        catch (Exception ex) { Logging.Log($"ViewBridge: malformed web message: {ex}"); return; }

        // Non-object or non-request messages are ignored without a reply, since there is no id to
        // answer.
        if (root.ValueKind != JsonValueKind.Object) return;

        if (!root.TryGetProperty("type", out JsonElement typeEl) || typeEl.ValueKind != JsonValueKind.String)
            return;
        if (typeEl.GetString() != "rpc-request") return;

        // A missing or non-integer id becomes -1, so the page still gets an error or result it
        // cannot match to a pending call.
        int id = root.TryGetProperty("id", out JsonElement idEl) && idEl.TryGetInt32(out int parsed) ? parsed : -1;
        string method = root.TryGetProperty("method", out JsonElement mEl) && mEl.ValueKind == JsonValueKind.String
            ? (mEl.GetString() ?? "")
            : "";
        JsonElement @params = root.TryGetProperty("params", out JsonElement pEl)
            ? pEl
            : default;

        // An unknown or missing method (empty string) still gets a reply, so the page's pending
        // request is settled rather than left waiting.
        if (!_handlers.TryGetValue(method, out Func<JsonElement, Task<object?>>? handler))
        {
            PostResponseError(id, $"No handler for method: {method}");
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so Post usually takes the direct path
            // rather than BeginInvoke.
            object? result = await handler(@params).ConfigureAwait(true);
            PostResponseOk(id, result);
        }
        catch (Exception ex)
        {
            Logging.Log($"ViewBridge: handler '{method}' threw: {ex}");
            PostResponseError(id, ex.Message);
        }
    }

    private void PostResponseOk(int id, object? result)
    {
        Post(new RpcResponseOk(id, result));
    }

    private void PostResponseError(int id, string error)
    {
        Post(new RpcResponseError(id, error));
    }

    /// <summary>Push a one-way host→page message: <c>{type:"rpc-message",name,payload}</c>.</summary>
    public void SendMessage(string name, object? payload)
    {
        Post(new RpcPushMessage(name, payload));
    }

    private void Post(object envelope)
    {
        string json;
        try { json = JsonSerializer.Serialize(envelope, Json.Options); }
        catch (Exception ex) { Logging.Log($"ViewBridge: serialize failed: {ex}"); return; }

        // After the control is disposed, messages are dropped silently.
        if (_web.IsDisposed) return;
        // Responses may be produced off the UI thread; the WebView2 control must be touched on its
        // own thread.
        if (_web.InvokeRequired)
        {
            try { _web.BeginInvoke(new Action(() => PostJson(json))); }
            catch (Exception ex) { Logging.Log($"ViewBridge: BeginInvoke failed: {ex}"); }
        }
        else
        {
            PostJson(json);
        }
    }

    private void PostJson(string json)
    {
        // CoreWebView2 can still be null before initialization, so the post is skipped rather than
        // throwing.
        try { _web.CoreWebView2?.PostWebMessageAsJson(json); }
        catch (Exception ex) { Logging.Log($"ViewBridge: PostWebMessageAsJson failed: {ex}"); }
    }

    // Wire envelopes.
    private sealed record RpcResponseOk(int Id, object? Result)
    {
        /// <summary>
        /// Fixed discriminator the page switches on; it is serialized alongside the record's
        /// positional fields.
        /// </summary>
        public string Type => "rpc-response";
        public bool Ok => true;
    }

    private sealed record RpcResponseError(int Id, string Error)
    {
        public string Type => "rpc-response";
        public bool Ok => false;
    }

    private sealed record RpcPushMessage(string Name, object? Payload)
    {
        public string Type => "rpc-message";
    }
}
