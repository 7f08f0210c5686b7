/*
 * Telemetry event kinds for app lifecycle, daemon state and update checks.
 */
namespace DalvaLin.Desktop.Core;

public enum TelemetryEvent { AppStart, AppStop, DaemonAdopted, DaemonSpawned, DaemonUnhealthy, UpdateCheck, Other }
