using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Daemon;
using DalvaLin.Desktop.Integration;
using DalvaLin.Desktop.Rpc;
using DalvaLin.Desktop.Ui;

namespace DalvaLin.Desktop;

/// <summary>
/// Startup orchestrator: resolves the <c>ssg</c> binary, starts the daemon, runs the desktop
/// integrations and opens the wizard or the main window. Owns no state — every side effect is
/// injected so the resolve-failure / spawn-failure paths stay testable without <c>Application.Run</c>.
/// </summary>
public sealed class StartupController
{
    private readonly Func<string?> _resolveSsg;
    private readonly Func<IDictionary<string, string>> _ssgEnv;
    /// <summary>
    /// The third parameter is forceRespawn; the public constructor adapts a two-argument delegate
    /// that ignores it.
    /// </summary>
    private readonly Func<string, IDictionary<string, string>, bool, Task<DaemonHandles>> _startDaemon;
    private readonly Action<DaemonHandles> _onDaemonStarted;
    private readonly Action<SetupStatus> _emitStatus;
    private readonly Func<bool> _wizardComplete;
    private readonly Func<bool> _hasValidLicense;
    private readonly Action _refreshTray;
    private readonly Action _openWizard;
    private readonly Action _openMainAndFlush;
    private readonly Action _scheduleSplashClose;
    // Desktop integrations and the console-subsystem check, injectable so tests need not
    // touch the registry or the real binary.
    private readonly Action _runIntegrations;
    private readonly Action<string> _warnIfConsoleSsg;

    public StartupController(
        Func<string?> resolveSsg,
        Func<IDictionary<string, string>> ssgEnv,
        Func<string, IDictionary<string, string>, Task<DaemonHandles>> startDaemon,
        Action<DaemonHandles> onDaemonStarted,
        Action<SetupStatus> emitStatus,
        Func<bool> wizardComplete,
        Action refreshTray,
        Action openWizard,
        Action openMainAndFlush,
        Action scheduleSplashClose,
        Action? runIntegrations = null,
        Action<string>? warnIfConsoleSsg = null,
        Func<bool>? hasValidLicense = null)
        : this(resolveSsg, ssgEnv, (path, env, _) => startDaemon(path, env), onDaemonStarted,
               emitStatus, wizardComplete, refreshTray, openWizard, openMainAndFlush, scheduleSplashClose,
               runIntegrations, warnIfConsoleSsg, hasValidLicense)
    {
    }

    // forceRespawn variant: RunWithForceRespawnAsync passes true through to the daemon start.
    internal StartupController(
        Func<string?> resolveSsg,
        Func<IDictionary<string, string>> ssgEnv,
        Func<string, IDictionary<string, string>, bool, Task<DaemonHandles>> startDaemon,
        Action<DaemonHandles> onDaemonStarted,
        Action<SetupStatus> emitStatus,
        Func<bool> wizardComplete,
        Action refreshTray,
        Action openWizard,
        Action openMainAndFlush,
        Action scheduleSplashClose,
        Action? runIntegrations = null,
        Action<string>? warnIfConsoleSsg = null,
        Func<bool>? hasValidLicense = null)
    {
        _resolveSsg = resolveSsg;
        _ssgEnv = ssgEnv;
        _startDaemon = startDaemon;
        _onDaemonStarted = onDaemonStarted;
        _emitStatus = emitStatus;
        _wizardComplete = wizardComplete;
        // Without a license probe, no license is assumed, so only a completed wizard passes the
        // startup gate.
        _hasValidLicense = hasValidLicense ?? (() => false);
        _refreshTray = refreshTray;
        _openWizard = openWizard;
        _openMainAndFlush = openMainAndFlush;
        _scheduleSplashClose = scheduleSplashClose;
        // Tests can pass no-op delegates here to avoid registry writes and binary inspection.
        _runIntegrations = runIntegrations ?? RunDefaultIntegrations;
        _warnIfConsoleSsg = warnIfConsoleSsg ?? (path => SsgPath.WarnIfConsoleSubsystem(path));
    }

    public Task RunAsync() => RunStartupAsync(forceRespawn: false);

    // Restart entrypoint: passes forceRespawn through to the daemon start.
    internal Task RunWithForceRespawnAsync() => RunStartupAsync(forceRespawn: true);

    private async Task RunStartupAsync(bool forceRespawn)
    {
        // A stored license skips the first-run gate, even with the wizard incomplete.
        if (!forceRespawn && !_wizardComplete() && !_hasValidLicense())
        {
            Logging.Log("startup-gate: wizard incomplete and no valid license — emitting welcome stage (login required)");
            // Reported with status "error" and stage "welcome", so the UI shows sign-in; nothing
            // further starts.
            _emitStatus(new SetupStatus { Status = "error", Stage = "welcome", Message = "Sign in to your DalvaLin account to get started." });
            return;
        }
        _emitStatus(new SetupStatus { Status = "resolving" });

        // Bundled/PATH `ssg` first.
        string? ssgPath = _resolveSsg();
        if (ssgPath is null)
        {
            // Report the missing binary as a setup error status instead of a dialog.
            _emitStatus(new SetupStatus
            {
                Status = "error",
                Stage = "ssg-not-found",
                Message = "Bundled `ssg` binary is missing and none was found on PATH or in ~/.dalvalin/bin.",
            });
            return;
        }

        // Diagnostic: warn when the resolved `ssg` is a console-subsystem binary.
        try
        {
            // Purely diagnostic; a failure here is logged and startup continues.
            _warnIfConsoleSsg(ssgPath);
        }
        catch (Exception ex)
        {
            Logging.Log($"ssg subsystem check failed: {ex}");
        }

        DaemonHandles daemonHandles;
        _emitStatus(new SetupStatus { Status = "starting-daemon" });
        IDictionary<string, string> ssgEnv;
        try
        {
            // The environment builder sits inside the try so its failures are also reported as
            // daemon-failed.
            ssgEnv = _ssgEnv();
            // ConfigureAwait(false) means everything after this line may run off the UI thread, so
            // the injected callbacks must marshal to it themselves.
            daemonHandles = await _startDaemon(ssgPath, ssgEnv, forceRespawn).ConfigureAwait(false);
        }
        catch (SpawnFailedException spawnFailed)
        {
            // The daemon spawned but proved unusable — show the formatted diagnostic.
            _emitStatus(new SetupStatus
            {
                Status = "error",
                Stage = "daemon-spawn-failed",
                Message = spawnFailed.Formatted.Detail,
            });
            return;
        }
        catch (StaleUnreapableException unreapable)
        {
            // A stale daemon process could not be reaped — surface its diagnostic.
            _emitStatus(new SetupStatus
            {
                Status = "error",
                Stage = "daemon-failed",
                Message = unreapable.Diagnostic,
            });
            return;
        }
        catch (LicenseRequiredException licRequired)
        {
            // Account has no paid access — carry the subscribe URL so the wizard can show the paywall.
            _emitStatus(new SetupStatus
            {
                Status = "error",
                Stage = "license-required",
                Message = "A DalvaLin subscription is required to use ssg.",
                SubscribeUrl = licRequired.SubscribeUrl,
            });
            return;
        }
        catch (Exception ex)
        {
            _emitStatus(new SetupStatus
            {
                Status = "error",
                Stage = "daemon-failed",
                Message = ex.Message,
            });
            return;
        }

        // Runs only after a successful start; every failure path above has already returned.
        _onDaemonStarted(daemonHandles);

        try
        {
            // Integration failures are logged and never block the ready status.
            _runIntegrations();
        }
        catch (Exception ex)
        {
            Logging.Log($"startup integrations failed: {ex}");
        }

        Logging.Log("startup-phase: emitting ready status");
        // Ready is emitted before the window opens, so a later window-failed error can follow a
        // ready status.
        _emitStatus(new SetupStatus { Status = "ready" });
        Logging.Log("startup-phase: setting daemon port");
        _refreshTray();

        // First-run UX: land on the Wizard for new installs and on the main window for graduates.
        bool hasCompleteWizard = _wizardComplete();
        Logging.Log("startup-phase: opening " + (hasCompleteWizard ? "main" : "wizard") + " window");
        try
        {
            if (!hasCompleteWizard)
            {
                _openWizard();
            }
            else
            {
                _openMainAndFlush();
            }
            Logging.Log("startup-phase: " + (hasCompleteWizard ? "main" : "wizard") + " window ctor returned");
        }
        catch (Exception ex)
        {
            // Surface a window construction failure instead of exiting silently.
            string stack = ex.Message + "\n" + ex.StackTrace;
            Logging.Log("startup-phase: " + (hasCompleteWizard ? "main" : "wizard") + " window ctor threw: " + stack);
            _emitStatus(new SetupStatus
            {
                Status = "error",
                Stage = "window-failed",
                Message = $"Failed to open the {(hasCompleteWizard ? "dashboard" : "first-run")} window.\n\n{stack}",
            });
            // Returning skips the splash close, so the splash stays up showing the error.
            return;
        }

        // Close the splash once the target window is open; on failure it stays up with the error.
        _scheduleSplashClose();
    }

    /// <summary>
    /// Returns the diagnostic reason when first-run autostart registration must be SKIPPED for THIS
    /// build flavor, or <c>null</c> when it must run.
    /// </summary>
    internal static string? PackagedAutostartSkipReason(bool isPackaged) => isPackaged
        ? "autostart: EnsureFirstRun skipped - packaged (MSIX) build; HKCU Run is virtualized and packaged autostart is deferred to windows.startupTask per ADR-0004. Start-at-login stays opt-in via the wizard/tray toggle."
        : null;

    /// <summary>
    /// Registers first-run autostart (unpackaged builds only), the deep-link scheme and the file
    /// association. Each step is wrapped in its own fault barrier so a registry failure cannot
    /// block startup.
    /// </summary>
    private static void RunDefaultIntegrations()
    {
        // Packaged builds virtualize HKCU Run, so the registry writer is skipped there.
        string? packagedSkipReason = PackagedAutostartSkipReason(AppPackage.IsPackaged);

        if (packagedSkipReason is not null)
        {
            Logging.Log(packagedSkipReason);
        }
        else
        {
            try
            {
                (bool firstRun, AutostartStatus status) = Autostart.EnsureFirstRun();
                Logging.Log($"autostart: firstRun={firstRun} enabled={status.Enabled} " +
                                 $"method={status.Method} {status.Message}");
                // One-time notice that start-at-login was enabled on first run and how to undo it.
                if (firstRun && status.Enabled && !Autostart.AlreadyNotified())
                {
                    try
                    {
                        Toasts.ShowNotification(
                            "DalvaLin will start at login",
                            "Toggle off any time from the tray menu (Disable Start at Login) or from Workspace settings.");
                        // Marked only after the toast call returns, so a failed toast is retried
                        // on a later first-run pass.
                        Autostart.MarkNotified();
                    }
                    catch (Exception notifyEx)
                    {
                        // Toast surface is best-effort; never let a notification failure affect startup.
                        Logging.Log($"autostart first-run notification failed: {notifyEx}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Log($"autostart ensureFirstRun failed: {ex}");
            }
        }

        // Each registration has its own try block, so a deep-link failure does not prevent the
        // file association.
        try
        {
            DeepLinkStatus deepLink = DeepLink.EnsureRegistered();
            Logging.Log($"deep-link: registered={deepLink.Registered} method={deepLink.Method} {deepLink.Message}");
        }
        catch (Exception ex)
        {
            Logging.Log($"deep-link ensureRegistered failed: {ex}");
        }

        try
        {
            FileAssociationStatus fileAssoc = FileAssociation.EnsureRegistered();
            Logging.Log($"file-association: registered={fileAssoc.Registered} method={fileAssoc.Method} {fileAssoc.Message}");
        }
        catch (Exception ex)
        {
            Logging.Log($"file-association ensureRegistered failed: {ex}");
        }
    }
}
