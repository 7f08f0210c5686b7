using System.Text.Json.Serialization;

namespace DalvaLin.Desktop.Update;

/// <summary>Persisted record of the version an update replaced and where its binary was kept.</summary>
public sealed record RollbackState(
    [property: JsonPropertyName("previousVersion")] string PreviousVersion,
    [property: JsonPropertyName("retainedBinary")] string RetainedBinary,
    [property: JsonPropertyName("recordedAt")] string RecordedAt);

/// <summary>Outcome of a rollback check or rollback, with its process exit code.</summary>
public sealed record RollbackResult(RollbackOutcome Outcome, string Message, RollbackState? State)
{
    /// <summary>
    /// Only Restored and WouldRestore map to 0; every other outcome, such as not eligible or failed,
    /// exits with 1, which scripts can test.
    /// </summary>
    public int ExitCode => Outcome is RollbackOutcome.Restored or RollbackOutcome.WouldRestore ? 0 : 1;
}
