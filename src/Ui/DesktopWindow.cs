using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Integration;

namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Shared scaffold for the desktop's WinForms windows:
///
///   * client-area-sized form with a Dock-Fill WebView2
///   * window frame persistence: keyed by WindowId, restored in the
///     constructor, saved on resize-end and move. A missing or
///     off-screen frame falls back to CenterScreen + the supplied
///     default client size.
///   * one-shot WebView2 environment init + NewWindow-in-window +
///     NavigationStarting external-link policy
///   * subclass hooks for initial URL + ViewBridge configuration.
/// </summary>
[ExcludeFromCodeCoverage]
public abstract class DesktopWindow : Form
{
    /// <summary>
    /// Guards the one-shot WebView2 setup and keeps PersistFrame idle until InitializeAsync has
    /// finished once.
    /// </summary>
    bool _initialized;
    /// <summary>
    /// Set only while ApplyPersistedFrame runs, so the moves and resizes it causes are not saved
    /// back as a new frame.
    /// </summary>
    bool _restoringFrame;

    protected abstract string WindowId { get; }

    public WebView2 Web { get; }
    public ViewBridge? Bridge { get; protected set; }

    protected DesktopWindow(int defaultWidth, int defaultHeight)
    {
        Web = new WebView2 { Dock = DockStyle.Fill };

        // Predictable size on creation; corrected below from the
        // last-session frame when one is valid.
        StartPosition = FormStartPosition.Manual;
        // Set before the restore so that, if the restore throws, the window still gets the
        // caller's default client size.
        ClientSize = new Size(defaultWidth, defaultHeight);
        Controls.Add(Web);

        TrySetIcon();
        // Runs in the constructor, before _initialized is set; PersistFrame also returns early on
        // that flag, so restoring never writes.
        ApplyPersistedFrame(defaultWidth, defaultHeight);
    }

    void TrySetIcon()
    {
        try
        {
            string icon = Path.Combine(AppContext.BaseDirectory, "assets", "icon.ico");
            if (File.Exists(icon))
                Icon = new Icon(icon);
        }
        catch (Exception e)
        {
            Logging.Log($"DesktopWindow[{WindowId}]: set icon failed: {e}");
        }
    }

    void ApplyPersistedFrame(int defaultWidth, int defaultHeight)
    {
        _restoringFrame = true;
        try
        {
            WindowFrame? saved = Integration.WindowState.LoadWindowFrame(WindowId);
            if (saved is not null)
            {
                var bounds = new Rectangle(saved.X, saved.Y,
                    saved.Width, saved.Height);
                // A saved frame is used only if enough of it lands on a current screen's working
                // area, so a frame from a detached monitor cannot open the window out of reach.
                if (IsOnAnyScreen(bounds))
                {
                    StartPosition = FormStartPosition.Manual;
                    // Bounds is the outer frame, which matches what PersistFrame saves; the
                    // default path sizes the client area instead.
                    Bounds = bounds;
                    return;
                }
            }
            // Missing / off-screen → centered default.
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(defaultWidth, defaultHeight);
        }
        finally
        {
            _restoringFrame = false;
        }
    }

    static bool IsOnAnyScreen(Rectangle bounds)
    {
        try
        {
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle overlap = Rectangle.Intersect(s.WorkingArea, bounds);
                // At least 80x60 pixels must overlap; a sliver at a screen's edge counts as
                // off-screen.
                if (overlap.Width >= 80 && overlap.Height >= 60)
                    return true;
            }
        }
        catch { /* no screens / WinForms down → treat as off-screen */ }
        return false;
    }

    public async Task InitializeAsync(string? url, bool mapAppRoot, bool withBridge)
    {
        // Later calls skip all setup and only navigate, so handlers and the bridge are never
        // attached twice.
        if (!_initialized)
        {
            CoreWebView2Environment env =
                await WebHost.EnsureEnvironmentAsync().ConfigureAwait(true);
            await Web.EnsureCoreWebView2Async(env).ConfigureAwait(true);

            // DALVALIN_DESKTOP_TRANSPARENT=1 renders the WebView2's own
            // background transparent instead of the opaque white default.
            // Must be set before Navigate().
            string? transparent =
                Environment.GetEnvironmentVariable("DALVALIN_DESKTOP_TRANSPARENT");
            if (transparent == "1" ||
                string.Equals(transparent, "true", StringComparison.OrdinalIgnoreCase))
                Web.DefaultBackgroundColor = Color.Transparent;

            // Same-window: the page's own window.open / target=_blank
            // requests are suppressed — no popup form. External targets
            // go to the default browser, internal ones navigate this
            // window, everything else is dropped.
            CoreWebView2 core = Web.CoreWebView2;
            core.NewWindowRequested += OnNewWindowRequested;

            // Top-frame navigations: internal ones proceed, external ones
            // go to the default browser, everything else is cancelled.
            core.NavigationStarting += OnNavigationStarting;

            if (mapAppRoot)
                WebHost.MapAppRoot(core);

            if (withBridge)
            {
                Bridge = new ViewBridge(Web);
                ConfigureBridge(Bridge);
                // Registered before any navigation so the bootstrap
                // reaches every document this window hosts.
                Bridge.Attach();
            }

            await OnCoreReadyAsync(core).ConfigureAwait(true);
            // Set only after every await succeeds; if one throws, the next call retries the whole
            // setup.
            _initialized = true;
        }

        // A null or empty url keeps whatever page is already shown.
        if (!string.IsNullOrEmpty(url))
            Web.CoreWebView2.Navigate(url);
    }

    protected virtual void ConfigureBridge(ViewBridge bridge) { }

    protected virtual Task OnCoreReadyAsync(CoreWebView2 core) => Task.CompletedTask;

    void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        try
        {
            // Handled is set first, so even when the code below throws no WebView2 popup window
            // opens.
            e.Handled = true;
            string target = e.Uri;
            if (UrlPolicy.ShouldOpenExternally(target))
            {
                Logging.Log($"DesktopWindow[{WindowId}]: new-window -> default browser: {target}");
                Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
            }
            else if (UrlPolicy.IsInternal(target))
            {
                // An internal target opens in this same window instead of a new one, which also
                // triggers OnNavigationStarting.
                Web.CoreWebView2.Navigate(target);
            }
            else
            {
                Logging.Log($"DesktopWindow[{WindowId}]: new-window suppressed (non-http target): {target}");
            }
        }
        catch (Exception ex)
        {
            Logging.Log($"DesktopWindow[{WindowId}]: new-window handling failed: {ex}");
        }
    }

    void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        try
        {
            // Fast path (hot: runs on every main-frame navigation,
            // including our own same-origin ones). Everything else is
            // delegated to the pure policy.
            if (UrlPolicy.IsInternal(e.Uri)) return;
            if (UrlPolicy.ShouldOpenExternally(e.Uri))
            {
                // Cancelled before Process.Start, so a failed browser launch still leaves this
                // window on its current page.
                e.Cancel = true;
                Logging.Log($"DesktopWindow[{WindowId}]: navigation -> default browser: {e.Uri}");
                Process.Start(new ProcessStartInfo { FileName = e.Uri, UseShellExecute = true });
                return;
            }
            e.Cancel = true;
            Logging.Log($"DesktopWindow[{WindowId}]: navigation cancelled (non-http foreign target): {e.Uri}");
        }
        catch (Exception ex)
        {
            Logging.Log($"DesktopWindow[{WindowId}]: NavigationStarting handler failed: {ex}");
        }
    }

    // ---- window-frame persistence -----------------------------------
    //
    // This persists ONLY the client window frame — never webview state,
    // never the session URL. Each desktop window restores its own frame
    // on next show; windows with no usable saved frame come up
    // CenterScreen+default.

    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        // Only saved when a drag or resize ends, not on every intermediate size.
        PersistFrame();
    }

    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        // Fires on every position change during a drag, so each one writes a frame.
        PersistFrame();
    }

    void PersistFrame()
    {
        // Nothing is saved before InitializeAsync has finished, which drops the moves made while
        // the window is first laid out.
        if (_restoringFrame || !_initialized) return;
        // Minimized/maximized windows report transient Bounds; the
        // host only ever saves the normal restored frame.
        if (WindowState != FormWindowState.Normal) return;
        try
        {
            Rectangle b = Bounds;
            Integration.WindowState.SaveWindowFrame(WindowId,
                new WindowFrame(b.X, b.Y, b.Width, b.Height));
        }
        catch (Exception e)
        {
            Logging.Log($"DesktopWindow[{WindowId}]: persist frame failed: {e}");
        }
    }
}
