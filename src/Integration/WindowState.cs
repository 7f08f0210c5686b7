using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalvaLin.Desktop.Core;
using Timer = System.Threading.Timer;

namespace DalvaLin.Desktop.Integration;

/// <summary>
/// Screen position and size in pixels; positional record, so equality is by value.
/// </summary>
public sealed record WindowFrame(int X, int Y, int Width, int Height);

/// <summary>
/// Per-window desktop window-state persistence at <c>~/.dalvalin/desktop-window-state.json</c>.
/// </summary>
public static class WindowState
{
    private sealed class PersistedStore
    {
        /// <summary>
        /// Any other version number on disk makes LoadStore discard the whole file.
        /// </summary>
        [JsonPropertyName("version")] public int Version { get; set; } = 1;

        // Init to an empty map (NOT null) — System.Text.Json populates an existing non-null
        // dictionary instance in place when the JSON has a "windows" key (it does not replace it),
        // so a null member would stay null and a saved frame would be dropped by the null guard.
        [JsonPropertyName("windows")] public Dictionary<string, WindowFrame> Windows { get; set; } = new();
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private static string StorePath() =>
        Path.Combine(Paths.DalvalinHome(), "desktop-window-state.json");

    private static PersistedStore LoadStore()
    {
        string p = StorePath();
        if (!File.Exists(p)) return new PersistedStore();
        try
        {
            PersistedStore? parsed = JsonSerializer.Deserialize<PersistedStore>(File.ReadAllText(p), JsonOpts);
            // A Windows value of null, a wrong version or a parse failure all yield an empty store
            // rather than an error.
            if (parsed is not null && parsed.Version == 1 && parsed.Windows is not null)
                return new PersistedStore { Version = 1, Windows = parsed.Windows };
        }
        catch
        {
            // fall through
        }
        return new PersistedStore();
    }

    // Atomic-replace save: write to a temp file, then rename over the target. A crash or
    // interrupted write mid-stream can no longer truncate or corrupt the store — the rename
    // is atomic, so readers see either the old complete file or the new complete file.
    private static void SaveStore(PersistedStore store)
    {
        string p = StorePath();
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        string json = JsonSerializer.Serialize(store, JsonOpts);
        // Random suffix, so concurrent Flush timers on different thread-pool threads never share a
        // temp name.
        string tmp = p + "." + Path.GetRandomFileName() + ".tmp";
        try
        {
            File.WriteAllText(tmp, json);
            // File.Replace is the native atomic rename-over (File.Move can't overwrite an existing file).
            if (File.Exists(p)) File.Replace(tmp, p, destinationBackupFileName: null);
            else File.Move(tmp, p);
        }
        catch
        {
            // Clean up the orphaned temp so failed saves don't accumulate junk files.
            try
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch
            {
                // Cleanup failure is non-fatal.
            }
            // Unlike the update and wizard stores there is no direct-write fallback; a failed save
            // keeps the old file intact.
            throw; // Let the caller decide policy.
        }
    }

    /// <summary>
    /// The 200 by 150 floor rejects minimized or half-initialised frames; a 160 by 27 minimized
    /// frame is ignored.
    /// </summary>
    private static bool IsValidFrame(WindowFrame? f) =>
        f is not null && f.Width >= 200 && f.Height >= 150;

    /// <summary>Read a persisted frame for a window id, or null if absent / mid-init.</summary>
    public static WindowFrame? LoadWindowFrame(string id)
    {
        PersistedStore store = LoadStore();
        // TryGetValue leaves w null for an unknown id, which IsValidFrame rejects.
        _ = store.Windows.TryGetValue(id, out WindowFrame? w);
        return IsValidFrame(w) ? w : null;
    }

    // Per-id 600 ms trailing debounce. WinForms fires a Move/Resize/FormClosing event per pixel
    // of drag; without coalescing each one would synchronously read+write the JSON file from the
    // UI thread. A rapid stream of SaveWindowFrame calls cancels the previous timer and starts a
    // new one — only the LAST call's snapshot actually flushes, one write per drag. The pending
    // timer is disposed so we never leak timers. Persisted frames are intentionally last-write-wins.
    private static readonly ConcurrentDictionary<string, Timer> Pending = new();
    private static readonly object FlushGate = new();

    /// <summary>
    /// Persist a window frame. Frames whose width or height are below the sanity floor are
    /// treated as mid-minimize sentinels and not persisted (so reopen falls back to defaults
    /// rather than restoring an invisible window).
    /// </summary>
    public static void SaveWindowFrame(string id, WindowFrame frame)
    {
        if (!IsValidFrame(frame)) return;

        // The timer is created before the old one is removed; a timer already firing may still
        // flush its older frame, though the later one flushes 600 ms after.
        Timer timer = null!;
        timer = new(_ => Flush(id, frame, timer), state: null, dueTime: 600, period: Timeout.Infinite);
        if (Pending.TryRemove(id, out Timer? old)) old.Dispose();
        Pending[id] = timer;
    }

    /// <summary>
    /// Runs on a thread-pool thread, not the UI thread; the load and save here are serialized
    /// across ids, so two flushes never overwrite each other's entries.
    /// </summary>
    private static void Flush(string id, WindowFrame frame, Timer timer)
    {
        lock (FlushGate)
        {
            PersistedStore store = LoadStore();
            store.Windows[id] = frame;
            try
            {
                SaveStore(store);
            }
            catch
            {
                // Non-fatal: next drag/resize event will retry.
            }
        }
        // Only this flush's own timer is removed; a newer one registered for the same id during
        // the flush stays pending.
        if (((ICollection<KeyValuePair<string, Timer>>)Pending).Remove(new KeyValuePair<string, Timer>(id, timer))) timer.Dispose();
    }
}
