using System.Text.Json;
using System.Text.Json.Serialization;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Integration;

/// <summary>
/// Wizard progress file at <c>~/.dalvalin/wizard.json</c> — written incrementally as the
/// wizard's steps run, so a relaunched Desktop can resume mid-wizard instead of
/// restarting at step 1. This type just round-trips the file.
/// </summary>
public sealed class WizardStateData
{
    [JsonPropertyName("profile")] public string? Profile { get; set; }
    [JsonPropertyName("agent")] public string? Agent { get; set; }
    /// <summary>
    /// Nullable so a not-yet-reached auth step stays distinct from a failed one (false).
    /// </summary>
    [JsonPropertyName("authCompleted")] public bool? AuthCompleted { get; set; }
    /// <summary>
    /// Non-nullable: a missing key reads as false, so an absent or older file never counts as
    /// complete.
    /// </summary>
    [JsonPropertyName("setupCompleted")] public bool SetupCompleted { get; set; }
}

public static class WizardState
{
    private static string StatePath() => Path.Combine(Paths.DalvalinHome(), "wizard.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never, // include nulls → clear a step marker
    };

    public static WizardStateData Load()
    {
        string p = StatePath();
        if (!File.Exists(p)) return Empty();
        try
        {
            // A literal null in the file yields null here, handled by returning Empty().
            WizardStateData? raw = JsonSerializer.Deserialize<WizardStateData>(File.ReadAllText(p), JsonOpts);
            return raw is null
                ? Empty()
                : new WizardStateData
                {
                    Profile = raw.Profile,
                    Agent = raw.Agent,
                    AuthCompleted = raw.AuthCompleted,
                    SetupCompleted = raw.SetupCompleted,
                };
        }
        catch
        {
            // Corrupt or unreadable file — treat as no prior state (fresh wizard).
            return Empty();
        }
    }

    /// <summary>
    /// Read-modify-write with atomic rename-over — same crash-safe pattern as the update-state
    /// store, so an interrupted write can't truncate the file.
    /// Unpersistable writes are non-fatal (an un-resumable wizard just starts fresh).
    /// </summary>
    public static WizardStateData Save(Action<WizardStateData> patch)
    {
        // The patch mutates the freshly loaded copy; fields it does not set keep their stored
        // values.
        WizardStateData cur = Load();
        patch(cur);
        string p = StatePath();
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        string json = JsonSerializer.Serialize(cur, JsonOpts);
        string tmp = $"{p}.{Environment.ProcessId}.tmp";
        try
        {
            File.WriteAllText(tmp, json);
            if (File.Exists(p)) File.Replace(tmp, p, destinationBackupFileName: null);
            else File.Move(tmp, p);
        }
        catch
        {
            // A direct write is used if the rename fails, so progress may still persist but is not
            // atomic.
            try { File.WriteAllText(p, json); }
            catch { /* non-fatal */ }
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { /* best-effort */ }
        }
        // Returns the patched state even when nothing could be written.
        return cur;
    }

    /// <summary>True once the wizard finished.</summary>
    public static bool IsComplete() => Load().SetupCompleted;

    /// <summary>
    /// Same shape as a missing file: every step unset and setup not complete.
    /// </summary>
    private static WizardStateData Empty() => new()
    {
        Profile = null,
        Agent = null,
        AuthCompleted = null,
        SetupCompleted = false,
    };
}
