using System.Diagnostics.CodeAnalysis;
using DalvaLin.Desktop.Rpc;

namespace DalvaLin.Desktop.Ui;

/// <summary>
/// The splash/setup window: setup.html on the app's virtual host, with a bridge carrying
/// <see cref="SetupRpcHandler"/>. Startup statuses are pushed to the page as "setupStatus" messages.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class SetupWindow : DesktopWindow
{
    /// <summary>
    /// Must stay on VirtualHost over https, or ViewBridge drops every message this page sends.
    /// </summary>
    private const string Url = "https://app.dalvalin.local/setup.html";
    private readonly SetupRpcHandler _handler;

    protected override string WindowId => "setup";

    public SetupWindow(ISetupHost host) : base(760, 560)
    {
        Text = "DalvaLin Desktop";
        _handler = new SetupRpcHandler(host);
    }

    public Task LoadAsync() => InitializeAsync(Url, true, true);

    protected override void ConfigureBridge(ViewBridge bridge) => _handler.Register(bridge);

    /// <summary>
    /// Push a startup status to the page; dropped while the bridge is not up yet (the page pulls
    /// getStartupStatus on load). ViewBridge marshals to the UI thread itself.
    /// </summary>
    public void EmitStatus(SetupStatus status) => Bridge?.SendMessage("setupStatus", status);
}
