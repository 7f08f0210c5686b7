using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Text.Json;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Daemon;
using DalvaLin.Desktop.Integration;
using DalvaLin.Desktop.Update;

namespace DalvaLin.Desktop;

/// <summary>
/// Entry point and headless verbs; every path returns an exit code that becomes the process exit
/// status.
/// </summary>
internal static class Program
{
    [ExcludeFromCodeCoverage]
    [STAThread]
    private static int Main(string[] args)
    {
        // ── Headless CLI mode ──
        // Respond to `--version` / `--status` / `--rollback-check` / `--rollback` / `--cli <cmd>`
        // BEFORE constructing the application.
        if (TryHandleHeadless(args, out int headlessExit))
            return headlessExit;

        // Wire global exception handlers BEFORE Application.Run so UI-thread throws are logged.
        InstallUiExceptionHardening();

        // High-DPI: must be set BEFORE the message pump starts.
        try { Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); }
        catch (Exception ex) { DalvaLin.Desktop.Core.Logging.Log("SetHighDpiMode failed: " + ex.Message); }

        ApplicationConfiguration.Initialize();

        // Single-instance guard: a second launch must NOT call Application.Run; it forwards its
        // argv to the primary instance and exits.
        bool primaryInstance;
        // Acquire decides whether this process owns the single-instance mutex; only the owner runs
        // the message pump.
        try { primaryInstance = SingleInstance.Acquire(); }
        catch (Exception mutexEx)
        {
            // A mutex failure must not wedge the launch — degrade open.
            DalvaLin.Desktop.Core.Logging.Log($"single-instance guard threw: {mutexEx}");
            // Treating a failed guard as primary means a broken mutex can yield two running
            // instances rather than none.
            primaryInstance = true;
        }

        if (!primaryInstance)
        {
            DalvaLin.Desktop.Core.Logging.Log("another DalvaLin Desktop instance is already running — forwarding argv + exiting");
            // Forwarding failures are only logged, so the second launch still exits with 0 and its
            // arguments are lost.
            try { SingleInstance.ForwardArgsToPrimary(args); }
            catch (Exception fwdEx)
            {
                DalvaLin.Desktop.Core.Logging.Log($"forward to primary failed: {fwdEx}");
            }
            // A secondary launch reports success even though it did no work of its own.
            return 0;
        }

        // Hooked only in the primary instance, after the headless and forwarding paths have
        // already returned.
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        // Task faults observed by no one: log and mark observed.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            DalvaLin.Desktop.Core.Logging.Log($"unhandledRejection: {e.Exception}");
            // Marking the fault observed keeps it from escalating under the runtime's
            // unobserved-task policy.
            e.SetObserved();
        };

        try
        {
            Application.Run(new DesktopApp(args));
        }
        catch (Exception ex)
        {
            // No UI here: log, release the single-instance mutex and exit non-zero (normal close is 0).
            DalvaLin.Desktop.Core.Logging.Log($"Application.Run threw: {ex}");
            // The release is best-effort; a throw here must not replace the exit code 1 below.
            try { SingleInstance.Release(); } catch { }
            return 1;
        }
        return 0;
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Headless entry-point dispatch. Returns <c>true</c> when the args were
    /// consumed by a headless mode (inspection or rollback verb); the process should
    /// exit immediately with <paramref name="exitCode"/>.
    /// </summary>
    internal static bool TryHandleHeadless(string[] args, out int exitCode)
    {
        exitCode = 0;
        // With no arguments the GUI path always runs.
        if (args.Length == 0) return false;

        string? verb = null;
        // The first recognised flag wins; later flags are ignored, so "--status --version" prints
        // status.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (string.Equals(arg, "--version", StringComparison.OrdinalIgnoreCase))
            { verb = "version"; break; }
            if (string.Equals(arg, "--status", StringComparison.OrdinalIgnoreCase))
            { verb = "status"; break; }
            if (string.Equals(arg, "--rollback-check", StringComparison.OrdinalIgnoreCase))
            { verb = "rollback-check"; break; }
            if (string.Equals(arg, "--rollback", StringComparison.OrdinalIgnoreCase))
            { verb = "rollback"; break; }
            // "--cli" consumes the next argument as the verb, trimmed and lower-cased; with
            // nothing after it, it falls back to status.
            if (string.Equals(arg, "--cli", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "--cli  ROLLBACK " yields "rollback" and performs a rollback; "--cli
                // foo" reaches the default branch.
                verb = (i + 1 < args.Length) ? args[i + 1].Trim().ToLowerInvariant() : "status";
                break;
            }
        }

        // Unrecognised arguments such as file paths or deep links fall through to the GUI so
        // DesktopApp receives them.
        if (verb is null) return false;

        switch (verb)
        {
            case "version":
                PrintVersion();
                exitCode = 0;
                return true;
            case "status":
                PrintStatus();
                exitCode = 0;
                return true;
            case "rollback-check":
                exitCode = RunRollback(perform: false);
                return true;
            case "rollback":
                exitCode = RunRollback(perform: true);
                return true;
            // Unknown --cli verbs print status and exit 0 rather than failing.
            default:
                PrintStatus();
                exitCode = 0;
                return true;
        }
    }

    /// <summary>
    /// Returns the mode actually in effect so callers can tell whether UI-thread exceptions are
    /// routed to ThreadException.
    /// </summary>
    internal static UnhandledExceptionMode InstallUiExceptionHardening()
    {
        var requested = UnhandledExceptionMode.CatchException;
        try
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        }
        catch (Exception ex)
        {
            // The mode can no longer be set: report the default disposition instead.
            DalvaLin.Desktop.Core.Logging.Log("SetUnhandledExceptionMode failed: " + ex.Message);
            // SetUnhandledExceptionMode throws once a window has been created, which is when this
            // fallback applies.
            requested = UnhandledExceptionMode.Automatic;
        }
        // Log any exception thrown on the UI thread.
        Application.ThreadException += OnUiThreadException;
        return requested;
    }

    internal static void OnUiThreadException(object? sender, ThreadExceptionEventArgs e)
    {
        // The crash is emitted before logging, so it is recorded even when the log write throws;
        // UI-thread exceptions are reported as non-fatal.
        Telemetry.Shared.EmitCrash(e.Exception?.GetType().FullName, fatal: false);
        try { DalvaLin.Desktop.Core.Logging.Log($"threadException (UI): {e.Exception}"); }
        catch { /* never throw inside the hook */ }
    }

    internal static void OnAppDomainUnhandledException(object? sender,
        UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may be a non-Exception object, in which case the type name is null and
        // only ToString is logged.
        var ex = e.ExceptionObject as Exception;
        Telemetry.Shared.EmitCrash(ex?.GetType().FullName, e.IsTerminating);
        try
        {
            DalvaLin.Desktop.Core.Logging.Log($"uncaughtException (terminating={e.IsTerminating}): " +
                             $"{ex?.Message ?? e.ExceptionObject?.ToString()}\n{ex?.StackTrace}");
        }
        catch { /* logging must not mask the real fault */ }
    }

    // ── Headless verbs ──
    //   --version: { name, ok, channel, version, platform, arch }
    //   --status:  { name, ok, version, platform, arch, codexHome, ssg, wizardStateFile }

    internal static void PrintVersion()
    {
        // The platform and architecture are fixed strings, not detected at runtime.
        var payload = new
        {
            name = "version",
            ok = true,
            channel = "dalvalin-desktop-windows",
            version = AppInfo.Version,
            platform = "win32",
            arch = "x64",
        };
        Console.WriteLine(JsonSerializer.Serialize(payload, JsonOpts));
    }

    internal static void PrintStatus()
    {
        string home = Paths.DalvalinHome();
        string wizardPath = System.IO.Path.Combine(home, "wizard.json");

        object? state = null;
        bool exists = false;
        try
        {
            if (System.IO.File.Exists(wizardPath))
            {
                // Clone is required because the root element becomes invalid once the JsonDocument
                // is disposed at the end of the using scope.
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(wizardPath));
                state = doc.RootElement.Clone();
                exists = true;
            }
        }
        catch
        {
            // Unreadable or corrupt — reported as not existing with setupState: null.
            exists = false;
        }

        // A null path is reported as resolved: false rather than as an error; ok stays true either
        // way.
        string? ssg = SsgPath.ResolveSsgBinary();

        var payload = new
        {
            name = "status",
            ok = true,
            version = AppInfo.Version,
            platform = "win32",
            arch = "x64",
            codexHome = home,
            ssg = new { path = ssg, resolved = ssg is not null },
            wizardStateFile = new { path = wizardPath, exists, setupState = state },
        };
        Console.WriteLine(JsonSerializer.Serialize(payload, JsonOpts));
    }

    /// <summary>One-shot wrapper around <see cref="Rollback.Perform"/> /
    /// <see cref="Rollback.Check"/>. Uses the running binary path
    /// (<c>Environment.ProcessPath</c>) and the installed version
    /// (<see cref="AppInfo.Version"/>), prints the result message to stdout and
    /// returns the result's exit code.
    /// </summary>
    internal static int RunRollback(bool perform)
    {
        // An unknown process path becomes an empty string, leaving Rollback.Perform to deal with
        // it.
        var binaryPath = Environment.ProcessPath ?? "";
        var current = AppInfo.Version;
        var result = perform
            ? Rollback.Perform(binaryPath, current, AppPackage.IsPackaged)
            : Rollback.Check(current, AppPackage.IsPackaged);
        Console.WriteLine(result.Message);
        return result.ExitCode;
    }
}
