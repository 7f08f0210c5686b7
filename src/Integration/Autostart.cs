using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Daemon;

namespace DalvaLin.Desktop.Integration;

/// <summary>
/// Enabled reflects only whether the Run value exists; Preference is the saved choice and stays
/// null until the user has chosen, so the two can disagree.
/// </summary>
public sealed record AutostartStatus(
    bool Enabled,
    bool? Preference,
    string Method,
    string? Artifact,
    string Message);

/// <summary>
/// Launch-at-login via the `HKCU\…\Run\AlteNia` value pointing at the
/// packaged exe. This module is the explicit toggle + first-run notify + status
/// path; a missing Run value re-arms on the next boot when the saved
/// preference asks for autostart.
/// </summary>
public static class Autostart
{
    private const string Method = "hkcu-run";
    private const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunKeyDisplay = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "AlteNia";
    private static string Artifact => $@"{RunKeyDisplay}\{RunValue}";

    /// <summary>
    /// The prefs file sits in the DalvaLin home, the same directory that scopes the single-instance
    /// lock.
    /// </summary>
    private static string PrefsPath() => Path.Combine(Paths.DalvalinHome(), "desktop-prefs.json");

    private sealed class DesktopPrefs
    {
        [JsonPropertyName("autostart")]
        public bool? Autostart { get; set; }
        [JsonPropertyName("autostartNotified")]
        public bool? AutostartNotified { get; set; }
    }

    /// <summary>
    /// Null preferences are omitted when writing, so an unset autostart stays absent in the file
    /// and reads back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    private static DesktopPrefs LoadPrefs()
    {
        var p = PrefsPath();
        if (!File.Exists(p)) return new DesktopPrefs();
        // Any unreadable or malformed prefs file is treated as empty, which makes EnsureFirstRun
        // treat the user as not yet asked.
        try { return JsonSerializer.Deserialize<DesktopPrefs>(File.ReadAllText(p), JsonOpts) ?? new DesktopPrefs(); }
        catch { return new DesktopPrefs(); }
    }

    private static void SavePrefs(DesktopPrefs next)
    {
        var p = PrefsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        var serialized = JsonSerializer.Serialize(next, JsonOpts) + "\n";
        // Atomic write: temp file then rename so a crash mid-write can't leave a half-written prefs file.
        var tmp = $"{p}.{Environment.ProcessId}.tmp";
        try
        {
            File.WriteAllText(tmp, serialized);
            // File.Replace needs an existing destination, so the first save takes the Move branch
            // instead.
            if (File.Exists(p)) File.Replace(tmp, p, null);
            else File.Move(tmp, p);
        }
        catch
        {
            // Fall back to direct write on file-system failures (cross-volume rename, perms); when
            // that fails too, the error reaches the caller.
            try { File.WriteAllText(p, serialized); }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ } }
        }
    }

    /// <summary>
    /// Load, patch and save are not locked, so two processes patching at once can lose one of the
    /// changes.
    /// </summary>
    private static DesktopPrefs PatchPrefs(Action<DesktopPrefs> patch)
    {
        var cur = LoadPrefs();
        patch(cur);
        SavePrefs(cur);
        return cur;
    }

    /// <summary>The packaged exe path, quoted for the Run value.</summary>
    private static string QuotedExe()
    {
        // Environment.ProcessPath can be null; argv[0] is then used, and it may be a relative
        // path.
        var exe = Environment.ProcessPath ?? Environment.GetCommandLineArgs()[0];
        return $"\"{exe}\"";
    }

    private static bool TryReadRunValue(out string value)
    {
        value = "";
        try
        {
            using var key = RegistryHive.CurrentUser().OpenSubKey(RunSubKey, writable: false);
            if (key?.GetValue(RunValue) is string s) { value = s; return true; }
        }
        catch { }
        return false;
    }

    public static AutostartStatus Status()
    {
        var prefs = LoadPrefs();
        // Only the presence of the value is checked; a Run value pointing at some other exe still
        // reports Enabled.
        var present = TryReadRunValue(out _);
        return new AutostartStatus(
            Enabled: present,
            Preference: prefs.Autostart,
            Method: Method,
            Artifact: present ? Artifact : null,
            Message: present ? "HKCU Run value present" : "HKCU Run value absent");
    }

    public static AutostartStatus SetEnabled(bool enabled)
    {
        // The registry change runs before the preference is saved, so a failed write still records
        // the user's choice.
        var result = enabled ? EnableWin32() : DisableWin32();
        // Persist the desired state independent of whether the Run value write
        // succeeded — the gui/tray can compare prefs vs. actual to surface a
        // mismatch warning.
        PatchPrefs(p => p.Autostart = enabled);
        return result;
    }

    private static AutostartStatus EnableWin32()
    {
        // The Run value holds the quoted exe path as a single token.
        var cmd = QuotedExe();
        try
        {
            using var key = RegistryHive.CurrentUser().CreateSubKey(RunSubKey, writable: true)!;
            key.SetValue(RunValue, cmd, RegistryValueKind.String);
            return new AutostartStatus(true, true, Method, Artifact, $"reg add → {RunValue}={cmd}");
        }
        catch (Exception e)
        {
            // Preference is true here even though the write failed, matching the choice SetEnabled
            // is about to save.
            return new AutostartStatus(false, true, Method, null, $"reg add failed: {e.Message}");
        }
    }

    private static AutostartStatus DisableWin32()
    {
        try
        {
            using var key = RegistryHive.CurrentUser().OpenSubKey(RunSubKey, writable: true);
            // A missing Run key or value is not an error here, so disabling is idempotent.
            key?.DeleteValue(RunValue, throwOnMissingValue: false);
            return new AutostartStatus(false, false, Method, Artifact, "reg delete OK");
        }
        catch (Exception e)
        {
            return new AutostartStatus(TryReadRunValue(out _), false, Method, Artifact, $"reg delete: {e.Message}");
        }
    }

    /// <summary>
    /// First-run toll gate. Returns (notify, status): notify=true as long as no
    /// autostart preference has been saved (so the caller surfaces a one-time
    /// notice), false otherwise. If the saved preference asks for autostart but
    /// the Run value is missing, it is written again.
    /// </summary>
    public static (bool Notify, AutostartStatus Status) EnsureFirstRun()
    {
        var prefs = LoadPrefs();
        // A null preference means the user has never chosen; nothing is written, so the notice
        // keeps returning true until SetEnabled is called.
        if (prefs.Autostart is null)
        {
            return (Notify: true, Status: Status());
        }
        // Re-arm lost Run key (manual deletion).
        if (prefs.Autostart is true && !Status().Enabled)
        {
            // SetEnabled(true) also saves the preference again; if the write fails, the next start
            // retries it.
            return (Notify: false, Status: SetEnabled(true));
        }
        return (Notify: false, Status: Status());
    }

    /// <summary>
    /// AutostartNotified is never read by EnsureFirstRun; callers that want the notice shown only
    /// once must check AlreadyNotified themselves.
    /// </summary>
    public static void MarkNotified() => PatchPrefs(p => p.AutostartNotified = true);
    public static bool AlreadyNotified() => LoadPrefs().AutostartNotified == true;
}
