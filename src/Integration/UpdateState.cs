using System.Text.Json;
using System.Text.Json.Serialization;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Integration;

/// <summary>
/// Once-per-release notification gate. Persists <c>~/.dalvalin/desktop-update-state.json</c>
/// so an unattended upgrade announces exactly once per new daemon build.
/// </summary>
public static class UpdateState
{
    /// <summary>
    /// The file lives under Paths.DalvalinHome(), so all desktop processes for one user share one
    /// gate.
    /// </summary>
    private static string StatePath() => Path.Combine(Paths.DalvalinHome(), "desktop-update-state.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never, // include nulls → clear a once-gate marker
    };

    private sealed class StateData
    {
        [JsonPropertyName("notifiedHash")] public string? NotifiedHash { get; set; }
        [JsonPropertyName("notifiedVersion")] public string? NotifiedVersion { get; set; }
        [JsonPropertyName("notifiedAt")] public string? NotifiedAt { get; set; }
        [JsonPropertyName("ssg_notifiedVersion")] public string? SsgNotifiedVersion { get; set; }
        [JsonPropertyName("ssg_notifiedAt")] public string? SsgNotifiedAt { get; set; }
    }

    private static StateData Load()
    {
        string p = StatePath();
        if (!File.Exists(p)) return new StateData();
        try
        {
            // A JSON literal null deserializes to null rather than throwing, hence the separate
            // null branch below.
            StateData? raw = JsonSerializer.Deserialize<StateData>(File.ReadAllText(p), JsonOpts);
            return raw is null
                ? new StateData()
                : new StateData
                {
                    NotifiedHash = raw.NotifiedHash,
                    NotifiedVersion = raw.NotifiedVersion,
                    NotifiedAt = raw.NotifiedAt,
                    SsgNotifiedVersion = raw.SsgNotifiedVersion,
                    SsgNotifiedAt = raw.SsgNotifiedAt,
                };
        }
        catch
        {
            // Corrupt or unreadable file — treat as no prior state.
            return new StateData();
        }
    }

    /// <summary>
    /// Never throws: any I/O failure is swallowed, so callers cannot tell whether the marker
    /// reached disk.
    /// </summary>
    private static StateData Save(StateData next)
    {
        string p = StatePath();
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        string json = JsonSerializer.Serialize(next, JsonOpts);
        // PID-qualified temp suffix so two desktop processes can't clobber the same temp name
        // and lose a write.
        string tmp = $"{p}.{Environment.ProcessId}.tmp";
        try
        {
            File.WriteAllText(tmp, json);
            // File.Replace is the native atomic rename-over primitive (File.Move can't overwrite). Falls
            // back to a direct (non-atomic) write only if the atomic primitive genuinely fails — which
            // keeps the one-shot update marker writable.
            if (File.Exists(p)) File.Replace(tmp, p, destinationBackupFileName: null);
            else File.Move(tmp, p);
        }
        catch
        {
            // Fallback write can leave a truncated file if interrupted; Load then treats it as
            // corrupt and returns empty state, so a notice may repeat once.
            try { File.WriteAllText(p, json); }
            catch { /* unpersistable marker is non-fatal */ }
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { /* best-effort */ }
        }
        return next;
    }

    /// <summary>Record that we've announced this hash. Idempotent.</summary>
    public static void MarkNotified(string hash, string version)
    {
        // Load first so the ssg fields survive this write; Save rewrites the whole file.
        StateData cur = Load();
        cur.NotifiedHash = hash;
        cur.NotifiedVersion = version;
        // Fixed UTC format with milliseconds, e.g. 2024-05-01T09:30:15.123Z; the Z is written
        // literally.
        cur.NotifiedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        _ = Save(cur);
    }

    /// <summary>True if we've already announced this hash.</summary>
    public static bool AlreadyNotified(string hash)
    {
        // An empty hash never matches, so an unknown build is always treated as not yet announced.
        if (string.IsNullOrEmpty(hash)) return false;
        return Load().NotifiedHash == hash;
    }

    /// <summary>
    /// Record that we've announced this <c>ssg</c> version. Independent of <see cref="MarkNotified"/> so a
    /// Desktop announce doesn't suppress an <c>ssg</c> announce (and vice versa). Idempotent.
    /// </summary>
    public static void MarkSsgNotified(string version)
    {
        // Touches only the ssg fields, leaving NotifiedHash and NotifiedVersion as loaded.
        StateData cur = Load();
        cur.SsgNotifiedVersion = version;
        cur.SsgNotifiedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        _ = Save(cur);
    }

    /// <summary>True if an <c>ssg</c> announce has already fired for this version.</summary>
    public static bool AlreadySsgNotified(string version)
    {
        if (string.IsNullOrEmpty(version)) return false;
        return Load().SsgNotifiedVersion == version;
    }
}
