using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Store;

namespace DalvaLin.Desktop.Ui;

/// <summary>
/// The ssg dashboard window: loads the loopback dashboard URL it is given, with no app-root
/// mapping and no bridge. On core-ready it answers permission requests through
/// <see cref="WebViewPermissionPolicy"/> for its port and installs the store bridge when there is one.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class DashboardWindow : DesktopWindow
{
    private readonly StoreDashboardBridge? _storeBridge;
    private readonly int _dashboardPort;

    protected override string WindowId => "main";

    public DashboardWindow(StoreDashboardBridge? storeBridge, int dashboardPort) : base(1280, 840)
    {
        Text = "DalvaLin";
        _storeBridge = storeBridge;
        _dashboardPort = dashboardPort;
    }

    public Task LoadAsync(string url) => InitializeAsync(url, mapAppRoot: false, withBridge: false);

    /// <summary>
    /// Navigate to <paramref name="url"/>; before the core exists this initializes the window
    /// with it instead.
    /// </summary>
    public void Navigate(string url)
    {
        if (Web.CoreWebView2 is { } core)
        {
            core.Navigate(url);
            return;
        }
        _ = InitializeAsync(url, mapAppRoot: false, withBridge: false).ContinueWith(
            t => Logging.Log($"DashboardWindow: navigate before init failed: {t.Exception?.GetBaseException()}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    public void Reload() => Web.CoreWebView2?.Reload();

    protected override async Task OnCoreReadyAsync(CoreWebView2 core)
    {
        core.PermissionRequested += (_, e) =>
        {
            Uri? origin = Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? u) ? u : null;
            e.State = WebViewPermissionPolicy.Decide(e.PermissionKind, origin, _dashboardPort);
        };
        if (_storeBridge is not null)
            await _storeBridge.InstallAsync(core).ConfigureAwait(true);
    }
}
