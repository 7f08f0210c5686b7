namespace DalvaLin.Desktop.Core;

/// <summary>
/// Locates the per-user DalvaLin home folder (<c>%USERPROFILE%\.dalvalin</c> / <c>~/.dalvalin</c>)
/// that the desktop, the ssg engine and its stand-in all share.
/// </summary>
public static class Paths
{
    /// <summary>
    /// <c>&lt;profile&gt;/.dalvalin</c>, where profile is USERPROFILE when set and non-empty,
    /// else the OS user-profile folder. Not created here; writers create what they need.
    /// </summary>
    public static string DalvalinHome()
    {
        var profile = Environment.GetEnvironmentVariable("USERPROFILE");
        if (string.IsNullOrEmpty(profile))
            profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(profile, ".dalvalin");
    }
}
