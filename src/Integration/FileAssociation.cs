/*
 * Maps the .rules extension to the ProgID DalvaLin.Rules under HKCU\Software\Classes, so opening
 * such a file starts the current executable with the file path as its argument. StatusWin32 treats
 * the association as bound when the extension's default value contains the ProgID and the ProgID
 * has an open command. RegisterWin32 writes the ProgID's name, icon and command first, and only
 * then points the extension at it. EnsureRegistered runs the check and writes only when it fails,
 * logging and reporting any exception that escapes both.
 */
using Microsoft.Win32;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Daemon;

namespace DalvaLin.Desktop.Integration;

/// <summary>
/// Shell open association for *.rules. The desktop writes (or verifies) the
/// matching HKCU ProgID so opening a .rules file hands it to the desktop binary.
/// </summary>
public sealed record FileAssociationStatus(
    bool Registered,
    string Method,
    string Message);

public static class FileAssociation
{
    private const string Method = "hkcu-classes";
    private const string ProgId = "DalvaLin.Rules";
    private const string Ext = ".rules";
    private const string ExtSubKey = @"Software\Classes\.rules";
    private const string ProgSubKey = @"Software\Classes\DalvaLin.Rules";
    private const string ExtKeyDisplay = @"HKCU\Software\Classes\.rules";
    private const string ProgKeyDisplay = @"HKCU\Software\Classes\DalvaLin.Rules";

    private static string ExePath() => Environment.ProcessPath ?? Environment.GetCommandLineArgs()[0];

    internal static FileAssociationStatus StatusWin32()
    {
        try
        {
            using var extKey = RegistryHive.CurrentUser().OpenSubKey(ExtSubKey, writable: false);
            var v = extKey?.GetValue(null) as string ?? "";
            using var progOpen = RegistryHive.CurrentUser().OpenSubKey($@"{ProgSubKey}\shell\open\command", writable: false);
            var cmd = progOpen?.GetValue(null) as string;
            // This is a substring match, so a longer ProgID that contains DalvaLin.Rules would also
            // pass.
            var bound = v.Contains(ProgId) && cmd is not null;
            // The command text is not compared with the current exe path, so a command left by an
            // exe at another path still counts as bound and EnsureRegistered leaves it as it is.
            return new FileAssociationStatus(
                Registered: bound,
                Method: Method,
                Message: bound
                    ? $@"{ExtKeyDisplay} maps to {ProgId}; shell\open\command set"
                    : $@"{ExtKeyDisplay} not registered (or stale ProgID)");
        }
        catch (Exception e)
        {
            // A failed read reports unregistered, so EnsureRegistered goes on to attempt the
            // write.
            return new FileAssociationStatus(false, Method, $"status read failed: {e.Message}");
        }
    }

    internal static FileAssociationStatus RegisterWin32()
    {
        var exe = ExePath();
        try
        {
            // Because the ProgID is written before the extension, an exception in these earlier
            // steps skips the final step and leaves .rules without a mapping to a ProgID that has
            // no command.
            using (var prog = RegistryHive.CurrentUser().CreateSubKey(ProgSubKey, writable: true)!)
            {
                prog.SetValue(null, "DalvaLin Rule", RegistryValueKind.String);
                prog.SetValue("FriendlyTypeName", "DalvaLin Rule", RegistryValueKind.String);
            }
            using (var icon = RegistryHive.CurrentUser().CreateSubKey($@"{ProgSubKey}\DefaultIcon", writable: true)!)
            {
                icon.SetValue(null, $"{exe},0", RegistryValueKind.String);
            }
            using (var cmd = RegistryHive.CurrentUser().CreateSubKey($@"{ProgSubKey}\shell\open\command", writable: true)!)
            {
                // For an exe at C:\App\x.exe this stores "C:\App\x.exe" "%1"; the shell
                // substitutes the opened file's path for %1.
                cmd.SetValue(null, $"\"{exe}\" \"%1\"", RegistryValueKind.String);
            }
            using (var ext = RegistryHive.CurrentUser().CreateSubKey(ExtSubKey, writable: true)!)
            {
                // This replaces whatever default value .rules already had, including a ProgID set
                // by another program.
                ext.SetValue(null, ProgId, RegistryValueKind.String);
            }
            return new FileAssociationStatus(true, Method, $@"{ExtKeyDisplay} → {ProgId} → ""{exe}"" %1");
        }
        catch (Exception e)
        {
            return new FileAssociationStatus(false, Method, $"reg add failed: {e.Message}");
        }
    }

    public static FileAssociationStatus EnsureRegistered()
    {
        // Both inner methods catch their own registry errors. This catch takes what escapes them,
        // such as a failure in ExePath, which RegisterWin32 calls before its try.
        try
        {
            var s = StatusWin32();
            if (s.Registered) return s;
            return RegisterWin32();
        }
        catch (Exception e)
        {
            Logging.Log($"[file-association] ensureRegistered failed: {e.Message}");
            return new FileAssociationStatus(false, Method, $"file association registration failed: {e.Message}");
        }
    }
}
