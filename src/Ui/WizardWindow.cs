/*
 * Shows the onboarding wizard page in a 1040 by 760 desktop window and registers a wizard handler,
 * built from the given host, on the base class's bridge. LoadAsync starts loading the page.
 */
using System.Diagnostics.CodeAnalysis;
using DalvaLin.Desktop.Rpc;

namespace DalvaLin.Desktop.Ui;

/// <summary>
/// The onboarding wizard window. Reuses the same <see cref="DesktopWindow"/> host +
/// <see cref="WizardRpcHandler"/> bridge.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class WizardWindow : DesktopWindow
{
    /// <summary>
    /// Uses HTTPS on the mapped virtual host, so the bridge's origin check accepts messages from
    /// this page.
    /// </summary>
    private const string Url = "https://app.dalvalin.local/views/wizard/index.html";
    private readonly WizardRpcHandler _handler;

    protected override string WindowId => "wizard";

    public WizardWindow(IWizardHost host) : base(1040, 760)
    {
        Text = "Welcome to DalvaLin";
        _handler = new WizardRpcHandler(host);
    }

    public Task LoadAsync() => InitializeAsync(Url, true, true);

    protected override void ConfigureBridge(ViewBridge bridge) => _handler.Register(bridge);
}
