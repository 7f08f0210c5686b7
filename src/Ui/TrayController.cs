using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Ui;

/// <summary>
/// The notification-area icon. Its context menu is rendered from <see cref="Menus.Build"/> on
/// every <see cref="Refresh"/>; menu items, a double-click on the icon ("open") and a click on the
/// last balloon all report their action string to the callback given at construction.
/// </summary>
public sealed class TrayController : IDisposable
{
    const int PulseIntervalMs = 600;

    readonly Action<string> _onAction;
    readonly NotifyIcon _icon;
    readonly Icon _normalIcon;
    readonly bool _ownsNormalIcon;
    readonly System.Windows.Forms.Timer _pulseTimer;
    readonly SynchronizationContext? _ui;
    readonly int _uiThreadId;
    string? _balloonAction;
    bool _pulseAlternate;
    bool _disposed;

    /// <summary>The live tray, so <see cref="Toasts"/> can reach it; null once disposed.</summary>
    internal static TrayController? Current { get; private set; }

    /// <summary>The rendered context menu (tests click its items).</summary>
    internal ContextMenuStrip Menu { get; }

    public TrayController(Action<string> onAction)
    {
        _onAction = onAction;
        (_normalIcon, _ownsNormalIcon) = LoadIcon();
        Menu = new ContextMenuStrip();
        _icon = new NotifyIcon
        {
            Icon = _normalIcon,
            Text = "DalvaLin Desktop",
            ContextMenuStrip = Menu,
        };
        _icon.DoubleClick += (_, _) => Invoke("open");
        _icon.BalloonTipClicked += (_, _) =>
        {
            if (_balloonAction is { } action) Invoke(action);
        };
        _pulseTimer = new System.Windows.Forms.Timer { Interval = PulseIntervalMs };
        _pulseTimer.Tick += (_, _) =>
        {
            _pulseAlternate = !_pulseAlternate;
            _icon.Icon = _pulseAlternate ? SystemIcons.Information : _normalIcon;
        };
        _icon.Visible = true;

        // Captured after the controls exist, so WinForms has installed its context on this thread.
        _ui = SynchronizationContext.Current;
        _uiThreadId = Environment.CurrentManagedThreadId;
        Current = this;
    }

    static (Icon icon, bool owned) LoadIcon()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "assets", "icon.ico");
            if (File.Exists(path)) return (new Icon(path), true);
        }
        catch (Exception ex)
        {
            Logging.Log($"tray: loading icon failed: {ex}");
        }
        return (SystemIcons.Application, false);
    }

    /// <summary>Re-render the context menu from <paramref name="state"/>. UI thread only.</summary>
    public void Refresh(TrayMenuState state)
    {
        if (_disposed) return;
        var old = Menu.Items.Cast<ToolStripItem>().ToList();
        Menu.Items.Clear();
        foreach (var item in old) item.Dispose();

        foreach (TrayMenuItem entry in Menus.Build(state))
        {
            if (entry is TrayDivider)
            {
                Menu.Items.Add(new ToolStripSeparator());
            }
            else if (entry is TrayButton button)
            {
                var item = new ToolStripMenuItem(button.Label) { Enabled = button.Enabled, Tag = button.Action };
                if (button.Action is { } action)
                    item.Click += (_, _) => Invoke(action);
                Menu.Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Show a balloon; a click on it reports <paramref name="clickAction"/> when one is given.
    /// UI thread only.
    /// </summary>
    public void ShowBalloon(string title, string body, string? clickAction)
    {
        if (_disposed) return;
        _balloonAction = clickAction;
        _icon.ShowBalloonTip(5000, title, body, ToolTipIcon.Info);
    }

    /// <summary>Start or stop alternating the icon. UI thread only.</summary>
    public void SetPulsing(bool on)
    {
        if (_disposed) return;
        if (on)
        {
            if (!_pulseTimer.Enabled) _pulseTimer.Start();
            return;
        }
        _pulseTimer.Stop();
        _pulseAlternate = false;
        _icon.Icon = _normalIcon;
    }

    /// <summary>
    /// Run <paramref name="action"/> on the tray's UI thread: inline when already there (or when no
    /// context was captured), otherwise posted. Failures are logged.
    /// </summary>
    internal void Post(Action action)
    {
        void Run()
        {
            try { action(); }
            catch (Exception ex) { Logging.Log($"tray: posted action failed: {ex}"); }
        }

        if (_ui is null || Environment.CurrentManagedThreadId == _uiThreadId)
            Run();
        else
            _ui.Post(_ => Run(), null);
    }

    void Invoke(string action)
    {
        try { _onAction(action); }
        catch (Exception ex) { Logging.Log($"tray: action '{action}' failed: {ex}"); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (Current == this) Current = null;
        _pulseTimer.Stop();
        _pulseTimer.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        Menu.Dispose();
        if (_ownsNormalIcon) _normalIcon.Dispose();
    }
}
