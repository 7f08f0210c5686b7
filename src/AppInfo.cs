using System.Diagnostics;
using System.Reflection;

namespace DalvaLin.Desktop;

public static class AppInfo
{
    public const string BundleId = "com.dalvalin.desktop";
    public const string Channel = "stable";
    public const string Arch = "x64";

    // Single source of truth for the shell's own version string.
    internal static string ResolveVersion()
    {
        try
        {
            // Preferred source: the AssemblyInformationalVersionAttribute; file version and
            // assembly version remain as fallbacks.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            // The null check is defensive: GetExecutingAssembly is the fallback when there is no
            // entry assembly.
            if (asm is null)
                return "0.0.0";

            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // Strip SourceLink commit metadata suffix (e.g. "+7fa12cf") when present.
                var plus = info.IndexOf('+');
                // Only the text before the first '+' is kept, so "1.4.2+7fa12cf" becomes "1.4.2";
                // a value that is only metadata falls through.
                var infoVersion = (plus >= 0 ? info[..plus] : info).Trim();
                if (infoVersion.Length > 0)
                    return infoVersion;
            }

            // Location is empty for a single-file publish, which skips the file-version step.
            var location = asm.Location;
            if (!string.IsNullOrEmpty(location))
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(location).FileVersion ?? "";
                fileVersion = fileVersion.Trim();
                if (fileVersion.Length > 0)
                    return fileVersion;
            }

            // Location is empty for a single-file publish — fall back to the assembly version.
            var assemblyVersion = asm.GetName().Version;
            if (assemblyVersion is not null)
                return assemblyVersion.ToString();
        }
        catch
        {
            // fall through to the sentinel below
        }

        // Sentinel used when every source is empty or reading attributes threw.
        return "0.0.0";
    }

    /// <summary>
    /// Resolved once at type initialization; later reads never touch reflection again.
    /// </summary>
    public static string Version { get; } = ResolveVersion();
}
