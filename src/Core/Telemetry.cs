namespace DalvaLin.Desktop.Core;

/// <summary>
/// Usage and crash events. No analytics service sits behind this build: each event is recorded
/// as a <c>telemetry:</c> line in the desktop log, and nothing is recorded after
/// <see cref="Shutdown"/>.
/// </summary>
public sealed class Telemetry
{
    /// <summary>The one process-wide instance.</summary>
    public static Telemetry Shared { get; } = new();

    private volatile bool _shutDown;

    private Telemetry() { }

    /// <summary>Records one event with its outcome.</summary>
    public void Emit(TelemetryEvent evt, bool ok = true)
    {
        if (_shutDown) return;
        Logging.Log($"telemetry: {evt} ok={(ok ? "true" : "false")}");
    }

    /// <summary>Records a crash by exception type name only (no message, no stack).</summary>
    public void EmitCrash(string? exceptionType, bool fatal)
    {
        if (_shutDown) return;
        Logging.Log($"telemetry: crash type={exceptionType ?? "unknown"} fatal={(fatal ? "true" : "false")}");
    }

    /// <summary>Stops recording; later Emit/EmitCrash calls do nothing.</summary>
    public void Shutdown() => _shutDown = true;
}
