using System;
using System.IO;

namespace DalvaLin.Desktop.Core;

/// <summary>
/// Helpers for detecting that the Microsoft Edge WebView2 runtime is missing. WebView2 ships
/// preinstalled on Windows 11 but some Windows 10 systems don't have it; when it's absent the
/// CoreWebView2Environment.CreateAsync() call fails and we want to surface an actionable message
/// (with the official bootstrapper URL) rather than leaving the user with a blank window.
/// </summary>
public static class WebView2Runtime
{
    /// <summary>
    /// The official Evergreen bootstrapper. Kept public so the wizard and the main window can both
    /// reference the same URL string when telling the user where to install the runtime from.
    /// </summary>
    public const string BootstrapperUrl = "https://go.microsoft.com/fwlink/partnerlink/674723/bootstrapper";

    /// <summary>
    /// True when the exception chain indicates that the WebView2 runtime is missing. We check the
    /// named WebView2 exception types by name (rather than via a typed reference) so the helper
    /// compiles regardless of whether Microsoft.Web.WebView2 is referenceable at the csproj level.
    /// We also accept the inner FileNotFoundException / DllNotFoundException that the WebView2
    /// loader can surface when the runtime DLLs themselves are absent.
    /// </summary>
    public static bool IsRuntimeMissing(Exception error)
    {
        // Eight levels bounds the walk even if InnerException chains loop back on themselves.
        const int maxDepth = 8; // guard against pathological chains / cycles
        var depth = 0;
        // Walks the InnerException chain, stopping at null or at the depth limit.
        for (Exception? current = error; current is not null && depth < maxDepth; current = current.InnerException, depth++)
        {
            if (Matches(current)) return true;
            // AggregateException keeps extra errors in InnerExceptions, which a single
            // InnerException walk would miss, so each branch is searched too.
            if (current is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions)
                {
                    // Recursion restarts depth at zero per branch, so the bound is per chain, not
                    // total.
                    if (IsRuntimeMissing(inner)) return true;
                }
            }
        }
        // Anything unmatched is treated as a different failure, not a missing runtime.
        return false;
    }

    /// <summary>
    /// Matches one exception without looking at its inner exceptions.
    /// </summary>
    private static bool Matches(Exception e)
    {
        // Type-name match — no compile-time dependency on the WebView2 SDK.
        if (string.Equals(e.GetType().Name, "WebView2RuntimeNotFoundException", StringComparison.Ordinal))
            return true;

        // A missing file counts only when its message or file name mentions WebView2; FileName may
        // be null.
        if (e is FileNotFoundException fnf)
        {
            if (fnf.Message.Contains("WebView2", StringComparison.OrdinalIgnoreCase) ||
                (fnf.FileName?.Contains("WebView2", StringComparison.OrdinalIgnoreCase) ?? false))
                return true;
        }
        // Only a missing loader DLL matches; other native DLL failures are left alone.
        if (e is DllNotFoundException dnf && dnf.Message.Contains("WebView2Loader", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// User-facing message shown in place of the failed WebView2. Points the user at the official
    /// Evergreen bootstrapper so they can install it without having to hunt for it themselves.
    /// </summary>
    public static readonly string MissingRuntimeMessage = string.Join("\n",
        "DalvaLin Desktop needs the Microsoft Edge WebView2 runtime, which is",
        "not installed on this PC. It is preinstalled on Windows 11, but some",
        "Windows 10 systems do not include it.",
        "",
        "Install the WebView2 Evergreen runtime from Microsoft, then start",
        "DalvaLin Desktop again:",
        "",
        BootstrapperUrl);
}
