using System.Text.Json;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Daemon;

/// <summary>
/// Reads the marker ssg leaves at <c>&lt;home&gt;/run/lifecycle.json</c>
/// (<c>{"state":"upgrading"}</c>) while it upgrades or uninstalls itself; the desktop must then
/// neither adopt nor spawn ssg.
/// </summary>
public static class LifecycleMarker
{
    /// <summary>
    /// MayAdoptOrSpawn is false while a blocking state is set or the marker is unreadable; in the
    /// unreadable case State is null and FailClosed is true.
    /// </summary>
    public sealed record ReadResult(bool MayAdoptOrSpawn, string? State, bool FailClosed, string Message);

    private static readonly string[] BlockingStates = { "upgrading", "uninstalling" };

    private static string MarkerPath() => Path.Combine(Paths.DalvalinHome(), "run", "lifecycle.json");

    /// <summary>
    /// No marker allows; "upgrading"/"uninstalling" block; any other string state allows; a
    /// marker that can't be read or has no string "state" blocks fail-closed.
    /// </summary>
    public static ReadResult ReadForAdoptSpawn()
    {
        var path = MarkerPath();
        string text;
        try
        {
            if (!File.Exists(path)) return new ReadResult(true, null, false, "no lifecycle marker");
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Removed between the check and the read: ssg finished its lifecycle step.
            return new ReadResult(true, null, false, "no lifecycle marker");
        }
        catch (Exception ex)
        {
            return Unreadable(path, ex.Message);
        }

        string? state;
        try
        {
            using var doc = JsonDocument.Parse(text);
            state = doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("state", out var el)
                    && el.ValueKind == JsonValueKind.String
                ? el.GetString()
                : null;
        }
        catch (JsonException ex)
        {
            return Unreadable(path, ex.Message);
        }
        if (state is null) return Unreadable(path, "no string \"state\" field");

        if (Array.IndexOf(BlockingStates, state) >= 0)
        {
            return new ReadResult(false, state, false,
                $"ssg is {state}; the engine can't be started or adopted until it finishes. Try again in a moment.");
        }
        return new ReadResult(true, state, false, $"lifecycle state \"{state}\" allows adopt/spawn");
    }

    private static ReadResult Unreadable(string path, string reason) =>
        new(false, null, true,
            $"the ssg lifecycle marker {path} could not be read ({reason}); not starting the engine. " +
            "Remove the file if no ssg upgrade or uninstall is running.");
}

/// <summary>
/// Thrown when the lifecycle marker forbids adopting or spawning ssg.
/// </summary>
public sealed class LifecycleBlockedException : Exception
{
    /// <summary>The blocking state, or null when the marker was unreadable.</summary>
    public string? State { get; }

    /// <summary>True when the block comes from an unreadable marker.</summary>
    public bool FailClosed { get; }

    public LifecycleBlockedException(string? state, bool failClosed, string message)
        : base(message)
    {
        State = state;
        FailClosed = failClosed;
    }
}
