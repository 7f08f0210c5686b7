using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Shared WebView2 host policy + environment bootstrap:
///
/// <list type="bullet">
///   <item><b>Per-app user-data folder</b> <c>webview2</c> under the app's home folder:
///     <see cref="EnsureEnvironmentAsync"/> builds ONE <see cref="CoreWebView2Environment"/> pointed at
///     that folder and reuses it for every WebView we create, rather than letting each control derive
///     its own default.</item>
///   <item><b>Release settings</b> outside dev mode via <see cref="ReleaseModeSettings"/>:
///     devtools off, the default right-click context menu left on.</item>
/// </list>
/// </summary>
[ExcludeFromCodeCoverage]
public static class WebHost
{
    /// <summary>The stable virtual host the app's web root is mapped onto.</summary>
    public const string VirtualHost = "app.dalvalin.local";

    // One shared environment for the whole process: lazily created, then handed to every WebView.
    private static CoreWebView2Environment? _shared;
    private static readonly SemaphoreSlim _envLock = new(1, 1);

    /// <summary>
    /// Dev mode when SSG_DESKTOP_DEV is exactly "1" or NODE_ENV is "development" in any case; read
    /// on every access, not cached.
    /// </summary>
    private static bool IsDev =>
        string.Equals(Environment.GetEnvironmentVariable("SSG_DESKTOP_DEV"), "1", StringComparison.Ordinal)
        || string.Equals(Environment.GetEnvironmentVariable("NODE_ENV"), "development", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Create (once) the shared <see cref="CoreWebView2Environment"/> with the per-app user-data
    /// folder, and return it.
    /// </summary>
    public static async Task<CoreWebView2Environment> EnsureEnvironmentAsync()
    {
        // Fast path without the lock; the check is repeated inside because two callers may both
        // pass here before either creates the environment.
        if (_shared is not null) return _shared;

        await _envLock.WaitAsync().ConfigureAwait(true);
        try
        {
            if (_shared is not null) return _shared;

            string userDataFolder = Path.Combine(Paths.DalvalinHome(), "webview2");
            // Failure is only logged: CreateAsync below gets the same path and reports its own
            // error if the folder is unusable.
            try { Directory.CreateDirectory(userDataFolder); }
            catch (Exception ex) { Logging.Log($"WebHost: could not precreate user-data folder: {ex}"); }

            // If creation throws, _shared stays null and the next call tries again; the finally
            // block still releases the lock.
            _shared = await CoreWebView2Environment
                .CreateAsync(browserExecutableFolder: null, userDataFolder: userDataFolder)
                .ConfigureAwait(true);
            return _shared;
        }
        finally
        {
            _envLock.Release();
        }
    }

    /// <summary>
    /// The release-mode settings: devtools off, the default right-click context menu on.
    /// </summary>
    public static (bool devTools, bool contextMenus) ReleaseModeSettings() => (false, true);

    /// <summary>
    /// Map the virtual host onto the app directory so the app loads over a real HTTPS origin
    /// <c>https://app.dalvalin.local/</c> instead of a file path, then apply the release settings
    /// outside dev mode.
    /// </summary>
    public static void MapAppRoot(CoreWebView2 core)
    {
        try
        {
            // Allow lets pages on this host load resources from the folder; ViewBridge accepts
            // only messages whose source is https on this same host.
            core.SetVirtualHostNameToFolderMapping(
                VirtualHost,
                AppContext.BaseDirectory,
                CoreWebView2HostResourceAccessKind.Allow);
        }
        catch (Exception ex) { Logging.Log($"WebHost: SetVirtualHostNameToFolderMapping failed: {ex}"); }

        // Settings are applied only outside dev mode, so dev builds keep whatever defaults the
        // control starts with.
        if (!IsDev)
        {
            try
            {
                (bool dev, bool ctx) = ReleaseModeSettings();
                core.Settings.AreDevToolsEnabled = dev;
                core.Settings.AreDefaultContextMenusEnabled = ctx;
            }
            catch (Exception ex) { Logging.Log($"WebHost: hardening settings failed: {ex}"); }
        }
    }
}
