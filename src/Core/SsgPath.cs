using System.Collections;
using System.Diagnostics;
using System.Text;

namespace DalvaLin.Desktop.Core;

/// <summary>
/// Finds the <c>ssg</c> engine binary, builds the environment every ssg child gets, and reads
/// facts about the binary (its version, its PE subsystem).
/// </summary>
public static class SsgPath
{
    private const string BinaryName = "ssg.exe";
    private const int VersionTimeoutMs = 5_000;

    /// <summary>
    /// Variables copied from the desktop's own environment when set; any <c>MONO_*</c> variable is
    /// copied too.
    /// </summary>
    private static readonly string[] PassThroughVariables =
    {
        "PATH", "USERPROFILE", "HOME", "TEMP", "TMP", "TMPDIR",
        "LOCALAPPDATA", "APPDATA", "SystemRoot", "windir",
    };

    /// <summary>
    /// First existing <c>ssg.exe</c>: beside the app, then in each PATH folder, then in
    /// <c>&lt;home&gt;/bin</c>; null when none exists.
    /// </summary>
    public static string? ResolveSsgBinary()
    {
        var bundled = TryCombine(AppContext.BaseDirectory);
        if (bundled is not null && File.Exists(bundled)) return bundled;

        var pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in pathVar.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = TryCombine(dir.Trim().Trim('"'));
            if (candidate is not null && File.Exists(candidate)) return candidate;
        }

        var homeBin = TryCombine(Path.Combine(Paths.DalvalinHome(), "bin"));
        return homeBin is not null && File.Exists(homeBin) ? homeBin : null;
    }

    /// <summary>
    /// A PATH entry with characters Path.Combine rejects is skipped, not fatal.
    /// </summary>
    private static string? TryCombine(string dir)
    {
        if (dir.Length == 0) return null;
        try { return Path.Combine(dir, BinaryName); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// The explicit environment for ssg children (callers clear the child's environment and set
    /// only these): PATH, profile, home, temp and app-data folders, Windows system folders and
    /// Mono settings — only those the desktop itself has.
    /// </summary>
    public static IDictionary<string, string> SsgEnv()
    {
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in PassThroughVariables)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(value)) env[name] = value!;
        }

        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            if (entry.Key is string key && key.StartsWith("MONO_", StringComparison.OrdinalIgnoreCase)
                && entry.Value is string value)
            {
                env[key] = value;
            }
        }
        return env;
    }

    /// <summary>
    /// Runs <c>&lt;path&gt; --version</c> (5 s limit) and returns the version from its
    /// <c>ssg &lt;version&gt;</c> line; null for a null path or any failure.
    /// </summary>
    public static string? BundledSsgVersion(string? path)
    {
        if (path is null) return null;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.ArgumentList.Add("--version");
            psi.EnvironmentVariables.Clear();
            foreach (var kv in SsgEnv()) psi.EnvironmentVariables[kv.Key] = kv.Value;

            using var proc = Process.Start(psi);
            if (proc is null) return null;
            var stdout = proc.StandardOutput.ReadToEndAsync();
            if (!proc.WaitForExit(VersionTimeoutMs))
            {
                try { proc.Kill(); } catch { /* already gone */ }
                Logging.Log($"ssg --version timed out after {VersionTimeoutMs} ms ({path})");
                return null;
            }
            if (!stdout.Wait(VersionTimeoutMs) || proc.ExitCode != 0) return null;

            foreach (var line in stdout.Result.Split('\n'))
            {
                var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && parts[0] == "ssg") return parts[1];
            }
            return null;
        }
        catch (Exception ex)
        {
            Logging.Log($"ssg --version failed ({path}): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reads the PE optional header's Subsystem field and logs a warning when the binary is a
    /// console-subsystem executable. Unreadable or non-PE files are logged, never thrown.
    /// </summary>
    public static void WarnIfConsoleSubsystem(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new BinaryReader(fs);
            if (fs.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) // "MZ"
            {
                Logging.Log($"ssg subsystem check: {path} is not a PE file");
                return;
            }

            fs.Position = 0x3C;
            long peOffset = reader.ReadInt32();
            // Signature (4) + COFF header (20) + optional header up to and including Subsystem (70).
            if (peOffset < 0 || peOffset + 4 + 20 + 70 > fs.Length)
            {
                Logging.Log($"ssg subsystem check: {path} has a truncated PE header");
                return;
            }

            fs.Position = peOffset;
            if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
            {
                Logging.Log($"ssg subsystem check: {path} has no PE signature");
                return;
            }

            var optionalHeader = peOffset + 4 + 20;
            fs.Position = optionalHeader;
            var magic = reader.ReadUInt16();
            if (magic != 0x10B && magic != 0x20B) // PE32 / PE32+
            {
                Logging.Log($"ssg subsystem check: {path} has an unknown optional-header magic 0x{magic:X}");
                return;
            }

            // Subsystem sits at offset 68 of the optional header in both PE32 and PE32+.
            fs.Position = optionalHeader + 68;
            var subsystem = reader.ReadUInt16();
            var kind = subsystem switch
            {
                (ushort)PeSubsystemKind.Gui => PeSubsystemKind.Gui,
                (ushort)PeSubsystemKind.Console => PeSubsystemKind.Console,
                _ => PeSubsystemKind.Unknown,
            };
            if (kind == PeSubsystemKind.Console)
            {
                Logging.Log($"warning: ssg binary {path} is a console-subsystem executable (PE subsystem {subsystem}); " +
                            "a launch without CreateNoWindow would open a console window");
            }
        }
        catch (Exception ex)
        {
            Logging.Log($"ssg subsystem check: could not read {path}: {ex.Message}");
        }
    }
}
