/*
 * Runs the desktop client's whole lifetime as a WinForms application context. The constructor
 * builds the updater, the tray, a named-pipe listener, the setup window and the entitlement
 * service, then starts the startup sequence in the background and routes the launch arguments. A
 * gate lets only one startup sequence run at a time. Each run starts the daemon through a
 * StartupController, and once daemon handles exist it starts the protection, pending-ask and
 * terminal-session pollers and the daemon health monitor. Background work reaches windows and the
 * tray only through RunOnUi, and file opens queue until the daemon is up and the wizard is
 * complete. GracefulShutdown stops the daemon and updater, cancels the poll and pipe tokens, and
 * exits the message loop.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Windows.Forms;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Daemon;
using DalvaLin.Desktop.Integration;
using DalvaLin.Desktop.Rpc;
using DalvaLin.Desktop.Store;
using DalvaLin.Desktop.Ui;
using DalvaLin.Desktop.Update;

namespace DalvaLin.Desktop;

/// <summary>
/// Lifecycle orchestration for the Windows desktop client. WinForms only. Excluded
/// from coverage: it's single-threaded WinForms startup / delegation code whose
/// real surface is already unit-tested (`StartupController`, `RpcDispatcher`,
/// `AutoUpdater`, `ArgvRouter`).
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class DesktopApp : ApplicationContext, ISetupHost, IWizardHost
{
    /// <summary>
    /// Pipe name the listener creates server instances under. Each connection delivers one JSON
    /// argument array, which is routed like launch arguments.
    /// </summary>
    private const string PipeName = "dalvalin-desktop";

    // Cross-thread UI handle.
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// Owns the daemon process. The startup sequence starts it, StartDaemonHealthMonitor watches
    /// it, and GracefulShutdown stops it with the handles it returned.
    /// </summary>
    private readonly DaemonManager _daemon = new();
    /// <summary>
    /// Id of the constructing thread. RunOnUi and RunOnUiSync compare against it to choose between
    /// running inline and marshalling through _ui.
    /// </summary>
    private readonly int _uiThreadId;

    // Dedicated gate so setup-window retries (requestRetry / requestSignIn) can
    // never run the startup sequence twice concurrently.
    private readonly object _startupGate = new();

    // Held-for-life WinForms handles; disposed only at exit.
    private SetupWindow? _setupWindow;
    /// <summary>
    /// Null until the dashboard is first created. Its FormClosed handler resets it to null, so a
    /// null value means the next show creates a fresh window.
    /// </summary>
    private DashboardWindow? _mainWindow;
    /// <summary>
    /// Set by ShowWizardWindowCore and cleared by FormClosed or CloseWizard, which keeps at most
    /// one wizard window referenced.
    /// </summary>
    private WizardWindow? _wizardWindow;
    private readonly TrayController _tray;
    /// <summary>
    /// Assigned by the StartupController's onDaemonStarted callback. A non-null value is this
    /// class's signal that the daemon is ready: it supplies the dashboard port and gates the
    /// pollers, dashboard creation and file-open flushing.
    /// </summary>
    private DaemonHandles? _daemonHandles;
    private readonly Updater _updater;

    /// <summary>
    /// Assigned on every constructor path: Store-backed on packaged builds, without an adapter on
    /// direct installs or when initialisation throws.
    /// </summary>
    private readonly StoreEntitlementService _store;
    /// <summary>
    /// Non-null only on packaged builds. It is handed to each new DashboardWindow.
    /// </summary>
    private StoreDashboardBridge? _storeBridge;
    /// <summary>
    /// Backs LastStatus, so a splash page that loads after a status was emitted can still read it.
    /// </summary>
    private SetupStatus? _lastSetupStatus;
    /// <summary>
    /// Read and written only under _startupGate.
    /// </summary>
    private bool _startupInFlight;

    /// <summary>
    /// Guards _pendingFileOpens. RouteArgv adds paths under it and FlushPendingFileOpens drains
    /// them under it.
    /// </summary>
    private readonly object _pendingGate = new();
    private readonly List<string> _pendingFileOpens = new();
    private CancellationTokenSource? _pipeCts;
    /// <summary>
    /// Set once by GracefulShutdown, so a second quit request (tray plus updater) returns
    /// immediately.
    /// </summary>
    private bool _shuttingDown;
    private ProtectionStatus? _protectionStatus;
    private CancellationTokenSource? _protectionPollCts;

    // 30s poll interval. Cancelled on shutdown.
    private const int ProtectionPollIntervalMs = 30_000;

    // Track the last tamper eventAt that we showed a balloon for, so we don't
    // re-notify on every poll while the critical finding stays open.
    private long _lastNotifiedTamperEventAt = -1;
    /// <summary>
    /// Memory-guard result from the latest poll tick, passed to the tray menu state.
    /// </summary>
    private MemoryProtectionStatus? _memoryProtectionStatus;
    /// <summary>
    /// Watermark for memory tamper balloons. It works like the config-guard one and starts at -1,
    /// so the first event at zero or later notifies.
    /// </summary>
    private long _lastNotifiedMemoryTamperEventAt = -1;
    /// <summary>
    /// Non-null only when the last probe reported an available update with a non-empty latest
    /// version.
    /// </summary>
    private SsgUpdateInfo? _ssgUpdate;

    // Last SSG update version (bare number) we balloon-notified for — so the
    // notification fires once per newly-offered target, not on every poll.
    private string? _lastNotifiedSsgUpdateVersion;

    /// <summary>
    /// Latest count reported by the pending-ask poller, drawn into the tray menu.
    /// </summary>
    private int _pendingCount;
    /// <summary>
    /// Returned by PendingAskPoller.Start. It is cancelled when the poll restarts and at shutdown.
    /// </summary>
    private CancellationTokenSource? _pendingPollCts;

    // Terminal session poller.
    private CancellationTokenSource? _terminalExecCts;
    /// <summary>
    /// Must run on the UI thread, because it captures that thread's synchronization context and id.
    /// Each stage is wrapped separately, so a failure in the pipe, setup window, updater or store
    /// is logged and the remaining stages still run.
    /// </summary>
    public DesktopApp(string[] args)
    {
        // When no context is installed yet, a new WindowsFormsSynchronizationContext is created on
        // this thread, so posted work still lands here.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _uiThreadId = Environment.CurrentManagedThreadId;

        Logging.Log($"DalvaLin Desktop starting — version={AppInfo.Version} platform=win32 arch=x64");
        Telemetry.Shared.Emit(TelemetryEvent.AppStart);

        // The port is read lazily through DashboardPort, so the updater sees null until daemon
        // handles exist. Its state changes redraw the tray.
        _updater = new Updater(
            getPort: () => DashboardPort,
            onStateChanged: () => RefreshTray(),
            refreshTrayMenu: null,
            shouldRespawnOnSsgUpdate: null
        );
        // An updater-requested quit is marshalled to the UI thread and runs the same shutdown as
        // the tray's Quit.
        _updater.QuitRequested += OnUpdaterQuitRequested;

        try
        {
            // Menu and balloon clicks come back to HandleAppAction as action strings.
            _tray = new TrayController(HandleAppAction);
        }
        catch (Exception ex)
        {
            Logging.Log($"fatal: setupTray threw: {ex}");
            _tray = new TrayController(HandleAppAction);
        }
        // First draw, before the daemon starts; the protection, update and pending fields are
        // still null here.
        RefreshTray();
        // The listener runs on a thread-pool task. If starting it fails, only argument forwarding
        // is lost.
        try { StartPipeListener(); }
        catch (Exception ex) { Logging.Log("startPipeListener threw: " + ex); }

        try { ShowSetupWindow(); }
        catch (Exception ex) { Logging.Log("showSetupWindow threw: " + ex); }

        // The updater never runs for Store-distributed (packaged) builds: MSIX
        // updates are delivered by the Store.
        try
        {
            // Packaged builds never start the updater. RefreshTray and the update actions also
            // check IsPackaged.
            if (AppPackage.IsPackaged)
            {
                Logging.Log("startUpdater: skipped — packaged (MSIX / Microsoft Store) build; updates are delivered by the Store.");
            }
            else
            {
                _updater.Start();
            }
        }
        catch (Exception ex)
        {
            Logging.Log("startUpdater threw: " + ex);
        }

        // Entitlement service. A direct install (!IsPackaged) gets a service
        // without a Store context, and startup must not block window creation.
        try
        {
            if (AppPackage.IsPackaged)
            {
                // The handle provider is invoked on demand, so a dashboard opened later is still
                // used as the anchor. It yields zero when no dashboard exists.
                var ctx = new StoreContextAdapter(hwndProvider: () => WindowHandle());
                _store = new StoreEntitlementService(
                    storeLane: true,
                    adapter: ctx,
                    runOnUi: RunOnUi,
                    notifyUser: msg => Toasts.ShowNotification("DalvaLin Pro", msg)
                );
                _storeBridge = new StoreDashboardBridge(_store);
            }
            else
            {
                // Direct install: a service with no Store adapter and no user notifier.
                _store = new StoreEntitlementService(
                    storeLane: false,
                    adapter: null,
                    runOnUi: RunOnUi
                );
                _storeBridge = null;
                Logging.Log("store: skipped — not store-distributed (no package identity)");
            }
        }
        catch (Exception ex)
        {
            Logging.Log($"store init threw: {ex}");
            // Fall back to a service without a Store context.
            _store = new StoreEntitlementService(false, null, RunOnUi);
            _storeBridge = null;
        }
        // Deferred auto-prompt: window + tray are already up before any store call fires.
        var storeToStart = _store;
        // Post queues Start behind the constructor, so it runs only once the message loop is
        // pumping and the tray and setup window already exist.
        _ui.Post(_ =>
        {
            try { storeToStart.Start(); }
            catch (Exception ex) { Logging.Log($"store start (deferred) threw: {ex}"); }
        }, null);

        // Fire-and-forget. The continuation runs only when the sequence faults, and it turns the
        // base exception's message into a daemon-failed status on the setup window.
        _ = StartupSequenceAsync().ContinueWith(t =>
        {
            Logging.Log($"startup error: {t.Exception?.GetBaseException()}");
            EmitSetupStatus(new SetupStatus
            {
                Status = "error",
                Stage = "daemon-failed",
                Message = t.Exception?.GetBaseException().Message
            });
        }, TaskContinuationOptions.OnlyOnFaulted);

        try
        {
            // Runs after the startup kickoff. File paths queue until the daemon is ready and the
            // wizard is complete, and openMainAndFlush drains them later.
            RouteArgv(args);
        }
        catch (Exception ex)
        {
            Logging.Log($"route initial argv threw: {ex}");
        }
    }

    // ---------------------------------------------------------------- window creation

    private void ShowSetupWindow()
    {
        // The window receives this instance as its ISetupHost, which gives it retry, sign-in,
        // auth-state and LastStatus access.
        var win = new SetupWindow(this);
        _setupWindow = win;
        win.Show();
        // Only a faulted load reaches OnSetupWindowLoadFailed.
        _ = win.LoadAsync()
            .ContinueWith(
                t => OnSetupWindowLoadFailed(t.Exception?.GetBaseException()),
                TaskContinuationOptions.OnlyOnFaulted
            );
    }

    /// <summary>
    /// Runs on a thread-pool continuation. Any load error other than a missing WebView2 runtime is
    /// only logged, and the setup window stays open.
    /// </summary>
    private void OnSetupWindowLoadFailed(Exception error)
    {
        Logging.Log($"setup window load failed: {error}");
        if (!WebView2Runtime.IsRuntimeMissing(error)) {
            return;
        }

        // On the UI thread the setup window is closed first and then the modal warning is shown. A
        // failure to show the dialog is logged.
        RunOnUi(() =>
        {
            CloseSetupWindow();
            try
            {
                MessageBox.Show(
                    WebView2Runtime.MissingRuntimeMessage,
                    "DalvaLin Desktop - WebView2 runtime required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
            catch (Exception invokeEx)
            {
                Logging.Log($"webview2-missing dialog failed: {invokeEx}");
            }
        });
    }

    // ---------------------------------------------------------------- setup chat
    private void EmitSetupStatus(SetupStatus payload)
    {
        // Stored before pushing, so LastStatus holds the value even when no setup window exists or
        // EmitStatus throws.
        _lastSetupStatus = payload;
        try
        {
            _setupWindow?.EmitStatus(payload);
        }
        catch (Exception ex)
        {
            Logging.Log($"emitSetupStatus failed: {ex}");
        }
    }

    // ---------------------------------------------------------------- startup sequence
    public async Task StartupSequenceAsync(bool forceRespawn = false)
    {
        // The lock covers only the check-and-set, not the awaited work, so a duplicate caller
        // returns a completed task at once instead of waiting. For example, a Retry click while
        // the first run awaits the daemon just logs and returns. A forceRespawn request arriving
        // during a run is dropped the same way.
        lock (_startupGate)
        {
            if (_startupInFlight)
            {
                Logging.Log("startupSequence already in flight — ignoring duplicate trigger");
                return;
            }
            _startupInFlight = true;
        }
        try
        {
            await RunStartupSequenceAsync(forceRespawn).ConfigureAwait(false);
        }
        finally
        {
            // Cleared in finally, so a faulted run still lets later retries through.
            lock (_startupGate) { _startupInFlight = false; }
        }
    }

    /// <summary>
    /// A controller is built per run with callbacks into this class. forceRespawn is captured into
    /// the startDaemon lambda, so it applies only to this run's daemon start.
    /// </summary>
    private async Task RunStartupSequenceAsync(bool forceRespawn = false)
    {
        var controller = new StartupController(
            resolveSsg: SsgPath.ResolveSsgBinary,
            ssgEnv: SsgPath.SsgEnv,
            startDaemon: (path, env) => _daemon.StartAsync(path, env, forceRespawn),
            onDaemonStarted: handles => _daemonHandles = handles,
            emitStatus: EmitSetupStatus,
            wizardComplete: WizardState.IsComplete,
            refreshTray: RefreshTray,
            openWizard: () => RunOnUiSync(ShowWizardWindowCore),
            openMainAndFlush: () => RunOnUiSync(() =>
            {
                ShowMainWindowCore("");
                FlushPendingFileOpens();
            }),
            scheduleSplashClose: () =>
            {
                // The setup window closes about 400 ms after the controller asks, on the UI
                // thread.
                _ = Task.Delay(400).ContinueWith(_ => RunOnUi(CloseSetupWindow));
            },
            hasValidLicense: DaemonManager.HasValidLicenseJwt
        );
        await controller.RunAsync().ConfigureAwait(false);
        // Pollers start only when handles exist. The three poll starters cancel their previous
        // token first, so repeated runs leave one loop each.
        if (_daemonHandles is not null)
        {
            StartProtectionHealthPoll();
            StartPendingAskPoll();
            StartTerminalExecPoll();
            StartDaemonHealthMonitor();
        }
    }

    private void StartDaemonHealthMonitor() {
        // No monitor is started when the binary cannot be resolved.
        var ssgBin = SsgPath.ResolveSsgBinary();
        if (ssgBin is null) {
            return;
        }
        _daemon.StartHealthMonitor(ssgBin, SsgPath.SsgEnv());
    }

    /// <summary>
    /// Poll the daemon's config-guard, memory-guard and SSG update state every 30s
    /// and refresh the tray.
    /// </summary>
    private void StartProtectionHealthPoll()
    {
        // Cancelling the previous loop keeps a single protection loop after a retry.
        _protectionPollCts?.Cancel();
        var cts = new CancellationTokenSource();
        _protectionPollCts = cts;
        // Not awaited. The loop catches its own exceptions.
        _ = ProtectionHealthLoopAsync(cts.Token);
    }

    /// <summary>
    /// The first poll runs immediately, then once every 30 s. Cancellation during the delay ends
    /// quietly. Any other exception from a probe ends the loop for good after logging, until
    /// StartProtectionHealthPoll is called again.
    /// </summary>
    private async Task ProtectionHealthLoopAsync(CancellationToken ct)
    {
        try
        {
            await PollProtectionHealthOnceAsync().ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(ProtectionPollIntervalMs, ct).ConfigureAwait(false);
                await PollProtectionHealthOnceAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }
        catch (Exception ex)
        {
            Logging.Log($"configguard: protection poll loop ended: {ex}");
        }
    }

    private async Task PollProtectionHealthOnceAsync()
    {
        // Without daemon handles the tick does nothing, and the loop keeps waiting.
        var port = DashboardPort;
        if (port is null) return;
        var status = await DaemonManager.ProbeConfigGuardHealthAsync(port.Value).ConfigureAwait(false);
        // The three results are stored before RefreshTray so the redraw uses this tick's values.
        _protectionStatus = status;

        // Poll memory-guard alongside config-guard on the same
        // tick.
        var memStatus = await DaemonManager.ProbeMemoryGuardHealthAsync(port.Value).ConfigureAwait(false);
        _memoryProtectionStatus = memStatus;

        // Poll the daemon's update state and surface it
        // through the TrayMenuState SsgUpdateInfo (rendered as a "SSG vX available" item).
        var probe = await DaemonManager.ProbeSsgUpdateAsync(port.Value).ConfigureAwait(false);
        // A probe reporting Available with a null or empty Latest clears the entry. Available=true
        // with Latest="2.1" gives SsgUpdateInfo("2.1").
        _ssgUpdate = probe.Available && probe.Latest is { Length: > 0 } latest
            ? new SsgUpdateInfo(latest)
            : null;
        // Redraws every tick, before any balloon decision.
        RefreshTray();

        // Notify only once per event so a still-open critical finding doesn't
        // re-balloon every 30s.
        if (status.IsTamper && status.LastEventAt > _lastNotifiedTamperEventAt)
        {
            _lastNotifiedTamperEventAt = status.LastEventAt;
            // Balloons are marshalled because this method runs on a thread-pool thread.
            RunOnUi(() =>
            {
                _tray.ShowBalloon(
                    "DalvaLin",
                    "AI-agent config tamper detected - open the dashboard to review",
                    clickAction: "config-guard"
                );
            });
            Logging.Log($"configguard: tamper detected (eventAt={status.LastEventAt}, " +
                $"criticalOpen={status.DriftCriticalOpen}) - notified");
        }

        // Same notify-once-per-eventAt pattern for memory tamper.
        if (memStatus.IsTamper && memStatus.LastEventAt > _lastNotifiedMemoryTamperEventAt)
        {
            _lastNotifiedMemoryTamperEventAt = memStatus.LastEventAt;
            RunOnUi(() =>
            {
                _tray.ShowBalloon(
                    "DalvaLin",
                    "AI-agent memory tamper detected - open the dashboard to review",
                    clickAction: "memory-guard"
                );
            });
            Logging.Log($"memoryguard: tamper detected (eventAt={memStatus.LastEventAt}, " +
                $"criticalOpen={memStatus.DriftCriticalOpen}) - notified");
        }

        // Three gates apply: not packaged, a version different from the one remembered in this
        // process, and a version not already recorded by UpdateState. Both records are written
        // before the balloon is queued.
        if (!AppPackage.IsPackaged && _ssgUpdate?.Version is { Length: > 0 } ssgVersion
            && ssgVersion != _lastNotifiedSsgUpdateVersion
            && !UpdateState.AlreadySsgNotified(ssgVersion))
        {
            _lastNotifiedSsgUpdateVersion = ssgVersion;
            UpdateState.MarkSsgNotified(ssgVersion);
            RunOnUi(() =>
            {
                _tray.ShowBalloon(
                    "DalvaLin",
                    "SSG update available - v" + ssgVersion + ". Open the dashboard to update.",
                    clickAction: "apply-ssg-update"
                );
            });
            Logging.Log("ssg-update: update available (v" + ssgVersion + ") - notified");
        }
    }

    private void StartPendingAskPoll()
    {
        _pendingPollCts?.Cancel();
        // Both callbacks can arrive off the UI thread. Balloons and pulse changes are marshalled,
        // and RefreshTray marshals itself. The pulse state comes from TrayPulse.ShouldPulse for
        // the new count.
        var poller = new PendingAskPoller(
            getPort: () => DashboardPort,
            showBalloon: (title, body, clickAction) =>
            {
                RunOnUi(() => _tray.ShowBalloon(title, body, clickAction));
            },
            onCountChanged: count =>
            {
                _pendingCount = count;
                RefreshTray();
                RunOnUi(() => _tray.SetPulsing(TrayPulse.ShouldPulse(count)));
            }
        );
        // The poller's own start returns the source used to stop it later.
        _pendingPollCts = poller.Start();
    }

    /// <summary>
    /// Poll for active terminal sessions. When one starts, navigate the dashboard
    /// to the terminal session.
    /// </summary>
    private void StartTerminalExecPoll()
    {
        _terminalExecCts?.Cancel();
        var poller = new TerminalExecPoller(
            getPort: () => DashboardPort,
            readToken: TokenReader.ReadToken,
            onExecStarted: ev =>
            {
                // The session id from the started event drives navigation on the UI thread.
                RunOnUi(() => NavigateToTerminal(ev.SessionId));
            }
        );
        _terminalExecCts = poller.Start();
    }

    /// <summary>
    /// Builds the terminal path with an escaped id: session "a b" gives
    /// "/plugins/terminal?id=a%20b". An existing dashboard navigates there and is focused;
    /// otherwise a new dashboard opens directly on that path.
    /// </summary>
    private void NavigateToTerminal(string? sessionId)
    {
        var terminalPath = "/plugins/terminal";
        if (!string.IsNullOrEmpty(sessionId))
            terminalPath += $"?id={Uri.EscapeDataString(sessionId)}";

        var win = _mainWindow;
        if (win is not null)
        {
            // Dashboard URLs always target loopback on the daemon's port, with the dashboard token
            // added by WithDashboardToken.
            var url = DashboardToken.WithDashboardToken($"http://127.0.0.1:{_daemonHandles!.DashboardPort}{terminalPath}");
            win.Navigate(url);
            FocusWindow(win);
        }
        else
        {
            ShowMainWindowCore(terminalPath);
        }
        Logging.Log($"terminal-exec: navigated to {terminalPath}");
    }

    /// <summary>
    /// The setup window is closed and disposed, and the field is cleared even when either call
    /// throws, so later status emits have no target.
    /// </summary>
    private void CloseSetupWindow()
    {
        try
        {
            _setupWindow?.Close();
            _setupWindow?.Dispose();
        }
        catch (Exception ex)
        {
            Logging.Log($"closeSetupWindow failed: {ex}");
        }
        _setupWindow = null;
    }

    // ---------------------------------------------------------------- tray menu actions
    public void HandleAppAction(string action)
    {
        // The whole switch runs on the UI thread. The balloon actions raised in this file map to
        // the config-guard, memory-guard and apply-ssg-update cases. Unknown strings do nothing.
        RunOnUi(() =>
        {
            switch (action)
            {
                case "open":
                    ShowMainWindow();
                    break;
                case "workspace":
                    ShowMainWindow("/plugins/workspace/");
                    break;
                case "plugins":
                    ShowMainWindow("/plugins");
                    break;
                case "reload":
                    ReloadMainWindow();
                    break;
                case "wizard":
                    ShowWizardWindow();
                    break;
                case "feedback":
                    ShowMainWindow("/support");
                    break;
                case "logs":
                    OpenStartupLog();
                    break;
                case "site":
                    OpenExternal("https://product.example");
                    break;
                case "docs":
                    OpenExternal("https://docs.product.example");
                    break;
                case "privacy":
                    OpenExternal("https://product.example/privacy");
                    break;
                case "delete-account":
                    OpenExternal("https://accounts.product.example/");
                    break;
                case "apply-update":
                    // The update applies asynchronously, and only a fault is logged.
                    _ = _updater.ApplyPendingUpdateAsync().ContinueWith(
                        t => Logging.Log($"apply-update failed: {t.Exception?.GetBaseException()}"),
                        TaskContinuationOptions.OnlyOnFaulted);
                    break;
                case "apply-ssg-update":
                    // Checked here as well, so a packaged build never reaches the dashboard update
                    // route even if the action string arrives.
                    if (AppPackage.IsPackaged)
                    {
                        Logging.Log("apply-ssg-update: ignored - packaged (MSIX / Microsoft Store) build; the Store owns updates.");
                        break;
                    }
                    // Opening the dashboard with the update marker hands the update there.
                    ShowMainWindow("/?update=ssg");
                    break;
                case "config-guard":
                    // Jump to the Config Guard page.
                    ShowMainWindow("/config-guard");
                    break;
                case "memory-guard":
                    // Jump to the Memory Guard page.
                    ShowMainWindow("/memory-guard");
                    break;
                // Pending approvals are reviewed from the dashboard root.
                case "pending-approval":
                    ShowMainWindow("");
                    break;
                case "autostart-toggle":
                    HandleAutostartToggle();
                    break;
                case "about":
                    Dialogs.ShowAbout();
                    break;
                case "quit":
                    GracefulShutdown();
                    break;
            }
        });
    }

    /// <summary>
    /// Flips Start at Login relative to the currently reported status and reports the state
    /// SetEnabled returns.
    /// </summary>
    private void HandleAutostartToggle()
    {
        if (AppPackage.IsPackaged)
        {
            // MSIX packages route HKCU Run writes through package virtualization,
            // so the on-disk value doesn't reflect what Windows actually runs at
            // login. Log where to manage this instead of silently toggling a value
            // that doesn't take effect.
            Logging.Log("autostart-toggle: ignored - packaged (MSIX) build; HKCU Run is virtualized. Manage start-at-login from Windows Settings > Apps > Startup.");
            return;
        }
        try
        {
            var current = Autostart.Status();
            // The log and toast use the returned state, which can differ from the requested one.
            var next = Autostart.SetEnabled(!current.Enabled);
            Logging.Log($"autostart-toggle: {current.Enabled} -> {next.Enabled} (method={next.Method}) {next.Message}");
            RefreshTray();
            // The toast has its own catch, so a notification failure does not get logged as a
            // toggle failure.
            try
            {
                Toasts.ShowNotification(
                    next.Enabled ? "Start at Login enabled" : "Start at Login disabled",
                    next.Enabled
                        ? "DalvaLin Desktop will start automatically next time you sign in. Toggle off any time from the tray menu."
                        : "DalvaLin Desktop will not start automatically. Re-enable any time from the tray menu."
                );
            }
            catch (Exception ex)
            {
                Logging.Log($"autostart-toggle notification failed: {ex}");
            }
        }
        catch (Exception ex)
        {
            Logging.Log($"autostart-toggle failed: {ex}");
        }
    }

    private static void OpenExternal(string url)
    {
        try
        {
            // Shell execution opens the URL with the system's default handler.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logging.Log($"openExternal failed for {url}: {ex}");
        }
    }

    // ---------------------------------------------------------------- window management
    public void ShowMainWindow(string path = "")
    {
        // Public entry point, safe to call from any thread.
        RunOnUi(() => ShowMainWindowCore(path));
    }

    /// <summary>
    /// The path is appended verbatim after host:port, so callers pass a leading slash or an empty
    /// string for the root.
    /// </summary>
    private void ShowMainWindowCore(string path)
    {
        // Returns without opening anything. The dashboard appears when the controller's
        // openMainAndFlush runs. If a startup run is already in flight, the gate drops this
        // trigger.
        if (_daemonHandles is null)
        {
            // Daemon not yet ready. Re-trigger the startup sequence from the
            // beginning rather than showing an empty shell — the daemon starts
            // in the background and once ready the dashboard opens automatically.
            Logging.Log("ShowMainWindow: daemon not ready — re-triggering startup sequence");
            _ = StartupSequenceAsync().ContinueWith(
                t => Logging.Log($"ShowMainWindow recovery startup error: {t.Exception?.GetBaseException()}"),
                TaskContinuationOptions.OnlyOnFaulted);
            return;
        }
        var port = _daemonHandles.DashboardPort;
        var url = DashboardToken.WithDashboardToken(
            $"http://127.0.0.1:{port}{path}");
        // The plan comes from Menus.PlanMainWindow. With an existing window, any plan other than
        // "create" focuses it, and only "navigate" also changes its URL. If no window exists,
        // control falls through to creation whatever the plan.
        var plan = Menus.PlanMainWindow(hasExistingWindow: _mainWindow is not null, path: path);
        if (plan != "create" && _mainWindow is { } existing)
        {
            if (plan == "navigate") existing.Navigate(url);
            FocusWindow(existing);
            return;
        }

        // Hand the dashboard the store bridge (null on direct installs) so store
        // RPCs can flow back into the Store UI.
        var win = new DashboardWindow(_storeBridge, port);
        _mainWindow = win;
        // Clearing the field on close lets the next request create a new window.
        win.FormClosed += (_, _) => _mainWindow = null;
        win.Show();
        _ = win.LoadAsync(url).ContinueWith(
            t => Logging.Log($"main window load failed: {t.Exception?.GetBaseException()}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void ReloadMainWindow()
    {
        // Does nothing until the daemon is ready. Otherwise it reloads the existing dashboard or
        // creates one at the root.
        if (_daemonHandles is null) return;
        if (_mainWindow is { } win)
        {
            win.Reload();
        }
        else
        {
            ShowMainWindow();
        }
    }

    public void ShowWizardWindow() => RunOnUi(ShowWizardWindowCore);

    /// <summary>
    /// Keeps a single wizard: an open one is focused instead of duplicated.
    /// </summary>
    private void ShowWizardWindowCore()
    {
        if (_wizardWindow is { } existing)
        {
            FocusWindow(existing);
            return;
        }
        // The window receives this instance as its IWizardHost, which exposes
        // FlushPendingFileOpens and CloseWizard.
        var win = new WizardWindow(this);
        _wizardWindow = win;
        win.FormClosed += (_, _) => _wizardWindow = null;
        win.Show();
        _ = win.LoadAsync().ContinueWith(
            t => Logging.Log($"wizard window load failed: {t.Exception?.GetBaseException()}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private static void FocusWindow(Form w)
    {
        try
        {
            // WindowState=Minimized on a tray-launched form is the common stale
            // case — restore first, then raise above other apps so the user
            // can't miss the click target.
            if (w.WindowState == FormWindowState.Minimized)
                w.WindowState = FormWindowState.Normal;
            // Show plus Activate plus BringToFront also covers a hidden form. Failures are logged
            // and never thrown.
            w.Show();
            w.Activate();
            w.BringToFront();
        }
        catch (Exception ex)
        {
            Logging.Log($"focusWindow failed: {ex}");
        }
    }

    // ---------------------------------------------------------------- tray & autostart
    public void RefreshTray()
    {
        // Query Start at Login state synchronously. On the packaged build HKCU Run
        // is virtualized, so we leave the state null there.
        bool? autostartEnabled = null;
        // The tray state is assembled on the calling thread from the current fields, and only the
        // Refresh call is marshalled, so any thread may call this.
        if (!AppPackage.IsPackaged)
        {
            try { autostartEnabled = Autostart.Status().Enabled; }
            catch (Exception ex) { Logging.Log($"autostart.status failed: {ex}"); }
        }

        // The app update entry appears only on direct installs with an update ready to apply.
        var updateInfo = (!AppPackage.IsPackaged && _updater.UpdateReadyToApply)
            ? new UpdateInfo(_updater.PendingVersion)
            : null;
        // SSG's own update is a direct-installer concern only; we hide the entry on
        // Store-distributed builds.
        var ssgUpdate = AppPackage.IsPackaged ? null : _ssgUpdate;
        var state = new TrayMenuState(
            Version: AppInfo.Version,
            Update: updateInfo,
            AutostartEnabled: autostartEnabled,
            Protection: _protectionStatus,
            SsgUpdate: ssgUpdate,
            MemoryProtection: _memoryProtectionStatus,
            PendingCount: _pendingCount
        );
        RunOnUi(() =>
        {
            try { _tray.Refresh(state); }
            catch (Exception ex) { Logging.Log($"refreshTrayMenu failed: {ex}"); }
        });
    }

    // ---------------------------------------------------------------- public API for the handle

    /// <summary>
    /// Last SetupStatus pushed via emitSetupStatus. The error / license-required
    /// screens live in this app, so the splash reads the structured status from here
    /// on page load.
    /// </summary>
    public SetupStatus? LastStatus => _lastSetupStatus;

    /// <summary>
    /// The setup host reports the same version the tray shows.
    /// </summary>
    string ISetupHost.Version => AppInfo.Version;

    /// <summary>
    /// Retries go through the same gate as every other trigger, without forcing a respawn.
    /// </summary>
    public Task RetryStartupAsync() => StartupSequenceAsync();

    public void OpenStartupLog()
    {
        try
        {
            // Opens today's log file with its associated application.
            var path = Core.Logging.LogFilePathForToday();
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Core.Logging.Log($"openStartupLog failed: {ex}");
        }
    }

    /// <summary>
    /// On packaged builds with an active commerce surface, every call starts the in-app Pro
    /// purchase and ignores the url argument. Otherwise the URL opens externally.
    /// </summary>
    public void OpenExternalUrl(string url)
    {
        // Store-distributed build + commerce surface active → use the in-app
        // purchase sheet instead of opening the system browser.
        if (AppPackage.IsPackaged && _store.IsSurfaceActive)
        {
            Logging.Log("openExternalUrl: packaged build — routing Subscribe to in-app Store purchase");
            _ = _store.PurchaseProAsync().ContinueWith(
                t => Logging.Log($"in-app purchase threw: {t.Exception?.GetBaseException()}"),
                TaskContinuationOptions.OnlyOnFaulted);
            return;
        }
        OpenExternal(url);
    }

    /// <summary>
    /// Runs the browser login CLI. Success with a valid license restarts startup with forceRespawn.
    /// Success without a license re-emits license-required. Failure is only logged, and the setup
    /// screen is left unchanged.
    /// </summary>
    public async Task SignInAndRetryAsync()
    {
        Core.Logging.Log("signInAndRetry: running ssg auth login --browser");
        var result = await SsgCli.RunCliAuthAsync(["auth", "login", "--browser"], () => { });
        if (result.Ok)
        {
            // Don't blindly trust `ok` — sign-in succeeding isn't the same as having a
            // valid pro|enterprise license, and retrying would just loop back to license-required.
            if (!DaemonManager.HasValidLicenseJwt())
            {
                Core.Logging.Log($"signInAndRetry: auth succeeded (email={result.Email ?? "unknown"}) but no valid pro|enterprise license.jwt — re-emitting license-required");
                EmitSetupStatus(new SetupStatus
                {
                    Status = "error",
                    Stage = "license-required",
                    Message = "A DalvaLin subscription is required to use ssg.",
                    SubscribeUrl = "https://billing.product.example/start-checkout"
                });
                return;
            }
            Core.Logging.Log($"signInAndRetry: auth succeeded (email={result.Email ?? "unknown"}) and valid license — retrying startup with forceRespawn");
            // forceRespawn reaches DaemonManager.StartAsync for this run only.
            await StartupSequenceAsync(forceRespawn: true).ConfigureAwait(false);
        }
        else
        {
            Core.Logging.Log("signInAndRetry: auth failed: " + result.Error);
        }
    }

    /// <summary>
    /// Returns one of three states: no file gives NotAuthed, a valid entitlement gives
    /// AuthedWithSub, any other content gives AuthedNoSub. Any exception falls back to NotAuthed.
    /// </summary>
    public InitialAuthState GetInitialAuthState()
    {
        // Fail-closed: read license.jwt in one shot and accept only a valid
        // entitlement. Any I/O or decode error → NotAuthed.
        try
        {
            var licensePath = Path.Combine(Core.Paths.DalvalinHome(), "license.jwt");
            if (!File.Exists(licensePath))
            {
                Core.Logging.Log("getInitialAuthState: no license.jwt — not-authed");
                return InitialAuthState.NotAuthed;
            }
            // Trimming removes surrounding whitespace, such as a trailing newline, before
            // decoding.
            var jwt = File.ReadAllText(licensePath).Trim();
            if (LicenseJwtDecoder.HasValidEntitlement(jwt))
            {
                Core.Logging.Log("getInitialAuthState: valid pro/enterprise jwt — authed-with-sub");
                return InitialAuthState.AuthedWithSub;
            }
            Core.Logging.Log("getInitialAuthState: jwt present but no valid entitlement — authed-no-sub");
            return InitialAuthState.AuthedNoSub;
        }
        catch (Exception ex)
        {
            Core.Logging.Log($"getInitialAuthState: probe failed ({ex.Message}) — not-authed");
            return InitialAuthState.NotAuthed;
        }
    }

    /// <summary>
    /// Hands ActivateRetryFlow four callbacks: the auth refresh CLI, a license probe, the status
    /// emitter and the startup trigger. The probe refreshes Store entitlements first, then accepts
    /// either a valid license file or a Store Pro entitlement.
    /// </summary>
    public async Task ActivateAndRetryAsync()
    {
        // The license probe checks both the service license and the Store entitlement.
        await ActivateRetryFlow.RunAsync(
            () => SsgCli.RunCliAuthAsync(["auth", "refresh"], () => { }),
            async () =>
            {
                await _store.RefreshEntitlementsAsync().ConfigureAwait(false);
                return DaemonManager.HasValidLicenseJwt() || _store.IsProEntitled;
            },
            EmitSetupStatus,
            forceRespawn => StartupSequenceAsync(forceRespawn)
        ).ConfigureAwait(false);
    }

    public async Task SignInWithTokenAndRetryAsync(string token)
    {
        // Blank input never reaches the CLI and shows license-required again.
        if (string.IsNullOrWhiteSpace(token))
        {
            Core.Logging.Log("signInWithToken: empty token — re-emitting license-required");
            EmitSetupStatus(new SetupStatus
            {
                Status = "error",
                Stage = "license-required",
                Message = "A DalvaLin subscription is required to use ssg.",
                SubscribeUrl = "https://billing.product.example/start-checkout"
            });
            return;
        }

        // Route on input shape: a 3-segment dotted-base64url JWT goes to `activate --license`;
        // anything else goes to `login --install-token`.
        var trimmed = token.Trim();
        // "aaa.bbb.ccc" is routed to activate --license, while "abc123" (no dots) is routed to
        // login --install-token.
        var args = LooksLikeLicenseJwt(trimmed)
            ? new[] { "auth", "activate", "--license", trimmed }
            : new[] { "auth", "login", "--install-token", trimmed };
        // Only the first three arguments and the input length are logged, so the token value
        // itself stays out of the log.
        Logging.Log($"signInWithToken: running ssg {args[0]} {args[1]} {args[2]} (input length={trimmed.Length})");
        var result = await SsgCli.RunCliAuthAsync(args, () => { });
        if (!result.Ok)
        {
            Logging.Log("signInWithToken: activate failed: " + result.Error);
            EmitSetupStatus(new SetupStatus
            {
                Status = "error",
                Stage = "license-required",
                Message = "Activation failed. Check the token and try again.",
                SubscribeUrl = "https://billing.product.example/start-checkout"
            });
            return;
        }

        // CLI success alone is not accepted; the license file must also validate before
        // restarting.
        if (!DaemonManager.HasValidLicenseJwt())
        {
            Logging.Log("signInWithToken: activate succeeded but no valid pro|enterprise jwt — re-emitting license-required");
            EmitSetupStatus(new SetupStatus
            {
                Status = "error",
                Stage = "license-required",
                Message = "Activation did not produce a valid subscription. Contact support.",
                SubscribeUrl = "https://billing.product.example/start-checkout"
            });
            return;
        }

        Logging.Log("signInWithToken: valid license after activation — retrying startup with forceRespawn");
        await StartupSequenceAsync(forceRespawn: true).ConfigureAwait(false);
    }

    // 3-segment dotted-base64url shape.
    internal static bool LooksLikeLicenseJwt(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) { return false; }
        var parts = s.Split('.');
        if (parts.Length != 3) { return false; }
        foreach (var p in parts)
        {
            if (p.Length == 0) { return false; }
            foreach (var ch in p)
            {
                var ok = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')
                       || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_';
                if (!ok) { return false; }
            }
        }
        return true;
    }

    /// <summary>
    /// Null until daemon handles exist.
    /// </summary>
    public int? DashboardPort => _daemonHandles?.DashboardPort;

    public string DefaultProjectDir() => ProjectDir.Resolve();

    public (bool ok, string path, string reason) PickDirectory(string startDir, string title)
    {
        return Dialogs.PickDirectory(startDir, title);
    }

    // ---------------------------------------------------------------- IWizardHost

    public void FlushPendingFileOpens()
    {
        if (_daemonHandles is null) return;
        // Only dispatch when the wizard has completed.
        if (!WizardState.IsComplete()) return;
        List<string> drained;
        lock (_pendingGate)
        {
            if (_pendingFileOpens.Count == 0) return;
            drained = new List<string>(_pendingFileOpens);
            _pendingFileOpens.Clear();
        }
        foreach (var path in drained)
        {
            // Workspace understands ?openFile=…, so route there directly.
            if (string.IsNullOrEmpty(path)) continue;
            var dest = "/plugins/workspace/?openFile=" + Uri.EscapeDataString(path);
            Logging.Log("open-url routing to " + dest);
            ShowMainWindow(dest);
        }
    }

    /// <summary>
    /// Runs on the UI thread. The field is cleared even if closing throws, so the next
    /// ShowWizardWindow creates a new wizard.
    /// </summary>
    public void CloseWizard()
    {
        RunOnUi(() =>
        {
            try
            {
                _wizardWindow?.Close();
                _wizardWindow?.Dispose();
            }
            catch (Exception ex)
            {
                Logging.Log($"closeWizard failed: {ex}");
            }
            _wizardWindow = null;
        });
    }

    // ---------------------------------------------------------------- argv routing

    private void RouteArgv(string[] args)
    {
        // Handles three intent kinds. An activate link runs token sign-in, and a raise request
        // shows the dashboard only when it is ready and the wizard is complete, otherwise it is
        // dropped. Every other intent is treated as a file path.
        var intents = ArgvRouter.Classify(args);
        foreach (var intent in intents)
        {
            if (intent.Kind == ArgIntentKind.ActivateLicense)
            {
                Logging.Log($"open-url received (dalvalin://activate deep link, license length={intent.Payload?.Length ?? 0})");
                _ = SignInWithTokenAndRetryAsync(intent.Payload ?? "").ContinueWith(
                    t => Logging.Log("activate deep link failed: " + t.Exception?.GetBaseException().Message),
                    TaskContinuationOptions.OnlyOnFaulted
                );
                continue;
            }
            if (intent.Kind == ArgIntentKind.RaiseDashboard)
            {
                Logging.Log("open-url received (dalvalin:// deep link)");
                if (_daemonHandles is not null && WizardState.IsComplete())
                {
                    ShowMainWindow();
                }
                continue;
            }
            Logging.Log("open-file received: " + intent.Path);
            // The path is queued first and a flush attempted at once, so a ready app opens it
            // immediately and a not-ready app keeps it.
            lock (_pendingGate) { _pendingFileOpens.Add(intent.Path!); }
            FlushPendingFileOpens();
        }
    }

    // ---------------------------------------------------------------- single-instance pipe

    private void StartPipeListener()
    {
        // The same token cancels the pending WaitForConnectionAsync and stops the Task.Run from
        // starting after cancellation.
        _pipeCts = new CancellationTokenSource();
        var token = _pipeCts.Token;
        _ = Task.Run(() => PipeListenLoopAsync(token), token);
    }

    /// <summary>
    /// Connections are served one at a time: wait for a client, read until it closes, parse a JSON
    /// string array, then route it on the UI thread. Empty or unparseable payloads are skipped.
    /// Other errors are logged, followed by a 250 ms pause before a new server is created, so a
    /// persistent failure does not spin.
    /// </summary>
    private async Task PipeListenLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
#pragma warning disable CA1416
                using var server = new System.IO.Pipes.NamedPipeServerStream(
                    PipeName,
                    System.IO.Pipes.PipeDirection.In,
                    System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances,
                    System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.Asynchronous
                );
#pragma warning restore CA1416
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                string payload;
                // leaveOpen lets the enclosing using own disposal of the pipe. The reader uses a
                // 16 KiB buffer.
                using (var reader = new StreamReader(server, System.Text.Encoding.UTF8, false, 16 * 1024, leaveOpen: true))
                {
                    payload = (await reader.ReadToEndAsync(token).ConfigureAwait(false)).Trim();
                }
                if (string.IsNullOrEmpty(payload)) continue;
                string[]? forwarded = null;
                try
                {
                    // A payload such as ["C:\\x.txt"] parses to one item. JSON null yields null
                    // and is skipped by the length check below.
                    forwarded = JsonSerializer.Deserialize<string[]>(payload);
                }
                catch (Exception ex)
                {
                    Logging.Log("[single-instance] forwarded argv parse failed: " + ex.Message);
                }
                if (forwarded is { Length: > 0 })
                {
                    Logging.Log($"[single-instance] received forwarded argv ({forwarded.Length} item(s))");
                    // Routing touches windows, so it is marshalled.
                    RunOnUi(() => RouteArgv(forwarded));
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Logging.Log("[single-instance] pipe listener error: " + ex.Message);
                try { await Task.Delay(250, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    // ---------------------------------------------------------------- shutdown

    private void OnUpdaterQuitRequested()
    {
        RunOnUi(GracefulShutdown);
    }

    /// <summary>
    /// Each step has its own catch, so one failure cannot stop the rest. The order is: telemetry,
    /// daemon stop with the current handles, updater stop, token cancellation, tray disposal,
    /// release of the single-instance lock, then window close and exit on the UI thread.
    /// </summary>
    public void GracefulShutdown()
    {
        if (_shuttingDown) return;
        _shuttingDown = true;
        // The stop event records whether the daemon had been started.
        Telemetry.Shared.Emit(TelemetryEvent.AppStop, _daemonHandles is not null);
        Telemetry.Shared.Shutdown();
        try { _daemon.Stop(_daemonHandles); }
        catch (Exception ex) { Logging.Log($"daemon.stop failed: {ex}"); }
        try { _updater.Stop(); }
        catch (Exception ex) { Logging.Log($"updater.stop failed: {ex}"); }
        try { _protectionPollCts?.Cancel(); } catch { /* shutting down */ }
        try { _pendingPollCts?.Cancel(); } catch { /* shutting down */ }
        try { _terminalExecCts?.Cancel(); } catch { /* shutting down */ }
        try { _pipeCts?.Cancel(); } catch { /* shutting down */ }
        try { _tray.Dispose(); }
        catch (Exception ex) { Logging.Log($"tray.dispose failed: {ex}"); }
        try { SingleInstance.Release(); }
        catch (Exception ex) { Logging.Log($"releaseSingleInstanceLock failed: {ex}"); }
        RunOnUi(() =>
        {
            try
            {
                _mainWindow?.Close();
                _wizardWindow?.Close();
                _setupWindow?.Close();
            }
            catch (Exception ex)
            {
                Logging.Log($"window close on shutdown failed: {ex}");
            }
            // ApplicationContext.ExitThread must run on the WinForms main thread —
            // we are already on it (RunOnUi marshals here).
            ExitThread();
            Application.Exit();
        });
    }

    /// <summary>
    /// Run `action` on the UI (WinForms) thread. If we're already there, invoke
    /// inline; otherwise dispatch via the captured SynchronizationContext.
    ///
    /// Every public method that mutates tray / window state can be called from
    /// background threads (pollers, the auto-updater, the named-pipe
    /// single-instance listener). Routing all tray / window mutations through
    /// here keeps WinForms free of cross-thread access exceptions.
    /// </summary>
    private void RunOnUi(Action action)
    {
        // Exceptions from an inline action are caught and logged here. Posted actions run later,
        // outside this catch.
        try
        {
            if (Environment.CurrentManagedThreadId == _uiThreadId)
            {
                action();
                return;
            }
            // Post returns without waiting for the action to run.
            _ui.Post(_ => action(), null);
        }
        catch (Exception ex)
        {
            Logging.Log($"RunOnUi dispatch failed: {ex}");
        }
    }

    /// <summary>
    /// Blocking variant for the startup paths — they need the window to
    /// exist before the caller returns.
    /// </summary>
    private void RunOnUiSync(Action action)
    {
        if (Environment.CurrentManagedThreadId == _uiThreadId)
        {
            action();
            return;
        }
        Exception? captured = null;
        // Send blocks until the action finishes on the UI thread. Its exception is captured there
        // and rethrown on the calling thread, so the StartupController sees the failure.
        _ui.Send(_ =>
        {
            try { action(); }
            catch (Exception ex) { captured = ex; }
        }, null);
        if (captured is not null) throw captured;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Each dispose is caught separately so teardown continues past a failure.
            try { _pipeCts?.Dispose(); } catch { /* shutting down */ }
            try { _pendingPollCts?.Dispose(); } catch { /* shutting down */ }
            try { _terminalExecCts?.Dispose(); } catch { /* shutting down */ }
        }
        base.Dispose(disposing);
    }

    // ---------------------------------------------------------------- internals
    /// <summary>
    /// Native HWND of the current dashboard window (if any) — used by the
    /// StoreContextAdapter so the shell can anchor modals to the visible window.
    /// </summary>
    private nint WindowHandle()
    {
        // Copies the field to a local so a FormClosed reset between the check and the Handle read
        // does not matter. Returns zero when no dashboard is open.
        var win = _mainWindow;
        return win is not null ? win.Handle : nint.Zero;
    }
}
