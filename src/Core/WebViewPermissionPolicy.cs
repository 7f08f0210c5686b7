using System;
using Microsoft.Web.WebView2.Core;

namespace DalvaLin.Desktop.Core;

/// <summary>
/// Decision for WebView2 PermissionRequested. Notification requests from the loopback dashboard
/// page are allowed; every other request is left to WebView2's default handling.
/// </summary>
internal static class WebViewPermissionPolicy
{
    /// <summary>
    /// Returns the decision for a single permission request. Pure function over a small data shape
    /// (kind + origin + port) so it's unit-testable without instantiating a CoreWebView2PermissionRequestedEventArgs.
    /// </summary>
    public static CoreWebView2PermissionState Decide(CoreWebView2PermissionKind kind, Uri? requestUri, int dashboardPort)
    {
        // Only notification requests are ever allowed, and only from the loopback dashboard on its
        // port.
        if (kind == CoreWebView2PermissionKind.Notifications && IsLocalDashboardOrigin(requestUri, dashboardPort))
            return CoreWebView2PermissionState.Allow;
        // Default defers to WebView2's own prompt or policy rather than denying outright.
        return CoreWebView2PermissionState.Default;
    }

    /// <summary>
    /// True when <paramref name="uri"/> is the loopback dashboard origin: http://127.0.0.1:&lt;port&gt;
    /// (or http://localhost:&lt;port&gt;).
    /// </summary>
    internal static bool IsLocalDashboardOrigin(Uri? uri, int dashboardPort)
    {
        // A missing origin cannot be matched, so it never gets the allow.
        if (uri is null) return false;
        // Only plain http matches; https on the same host and port is refused.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) return false;
        var host = uri.Host;
        // Both loopback spellings are accepted; other hosts like ::1 fail here.
        if (!string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            return false;
        // Port must match exactly, so another local server on a different port is refused.
        return uri.Port == dashboardPort;
    }
}
