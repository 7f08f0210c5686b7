/*
 * Registers the per-user URL scheme dalvalin under HKCU\Software\Classes so the shell starts the
 * current executable with the full link as its argument. Status reads the scheme key's default
 * value and the shell\open\command key. Register writes the scheme key, its DefaultIcon and the
 * open command. Unregister deletes the whole tree, and EnsureRegistered calls Register only when
 * Status reports the scheme incomplete. All registry access goes through RegistryHive.CurrentUser,
 * and each method catches exceptions and reports them in the returned status instead of throwing.
 */
using Microsoft.Win32;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Daemon;

namespace DalvaLin.Desktop.Integration;

public sealed record DeepLinkStatus(
    bool Registered,
    string Method,
    string? Artifact,
    string Message);

public static class DeepLink
{
    private const string Method = "hkcu-classes";
    private const string UrlScheme = "dalvalin";
    private const string SchemeSubKey = @"Software\Classes\dalvalin";
    private const string SchemeKeyDisplay = @"HKCU\Software\Classes\dalvalin";

    private static string ExePath() => Environment.ProcessPath ?? Environment.GetCommandLineArgs()[0];

    public static DeepLinkStatus Status()
    {
        try
        {
            using var key = RegistryHive.CurrentUser().OpenSubKey(SchemeSubKey, writable: false);
            var urlProtocol = key?.GetValue(null) as string ?? "";
            using var cmdKey = RegistryHive.CurrentUser().OpenSubKey($@"{SchemeSubKey}\shell\open\command", writable: false);
            var cmd = cmdKey?.GetValue(null) as string;
            // Only two things are checked: the default value must contain "URL:" and the command
            // key must hold a default string. DefaultIcon, the "URL Protocol" value and the exe
            // path inside the command are not compared.
            var ok = urlProtocol.Contains("URL:") && cmd is not null;
            return new DeepLinkStatus(
                Registered: ok,
                Method: Method,
                Artifact: ok ? SchemeKeyDisplay : null,
                Message: ok
                    ? $@"{SchemeKeyDisplay} declares URL: + shell\open\command"
                    : $@"{SchemeKeyDisplay} missing (or incomplete)");
        }
        catch (Exception e)
        {
            return new DeepLinkStatus(false, Method, null, $"status read failed: {e.Message}");
        }
    }

    public static DeepLinkStatus Register()
    {
        // Write under HKCU\Software\Classes\dalvalin with the
        // "URL Protocol"="" + shell\open\command pattern.
        var exe = ExePath();
        try
        {
            using (var k = RegistryHive.CurrentUser().CreateSubKey(SchemeSubKey, writable: true)!)
            {
                k.SetValue(null, "URL:DalvaLin Protocol", RegistryValueKind.String);
                // The empty "URL Protocol" value is what marks the key as a URL scheme to the
                // shell; its presence matters, not its content.
                k.SetValue("URL Protocol", "", RegistryValueKind.String);
            }
            using (var icon = RegistryHive.CurrentUser().CreateSubKey($@"{SchemeSubKey}\DefaultIcon", writable: true)!)
            {
                icon.SetValue(null, $"{exe},0", RegistryValueKind.String);
            }
            using (var cmd = RegistryHive.CurrentUser().CreateSubKey($@"{SchemeSubKey}\shell\open\command", writable: true)!)
            {
                // For an exe at C:\App\x.exe this stores "C:\App\x.exe" "%1"; the shell puts the
                // whole link in place of %1, and the quotes keep paths with spaces intact.
                cmd.SetValue(null, $"\"{exe}\" \"%1\"", RegistryValueKind.String);
            }
            return new DeepLinkStatus(true, Method, SchemeKeyDisplay, $"wrote {SchemeKeyDisplay} (handler={exe})");
        }
        catch (Exception e)
        {
            return new DeepLinkStatus(false, Method, SchemeKeyDisplay, $"reg add failed: {e.Message}");
        }
    }

    public static DeepLinkStatus Unregister()
    {
        try
        {
            RegistryHive.CurrentUser().DeleteSubKeyTree(SchemeSubKey, throwOnMissingSubKey: false);
            return new DeepLinkStatus(false, Method, SchemeKeyDisplay, $@"removed HKCU\Software\Classes\dalvalin");
        }
        catch (Exception e)
        {
            // Deletion may have removed part of the tree before failing, so Registered comes from
            // a fresh Status read.
            return new DeepLinkStatus(Status().Registered, Method, SchemeKeyDisplay, $"reg delete: {e.Message}");
        }
    }

    public static DeepLinkStatus EnsureRegistered()
    {
        var s = Status();
        if (s.Registered) return s;
        // Register rewrites every value, so the handler now points at the exe that is currently
        // running.
        return Register();
    }
}
