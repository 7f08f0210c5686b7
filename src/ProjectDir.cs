namespace DalvaLin.Desktop;

/// <summary>The default project folder the first-run wizard offers.</summary>
public static class ProjectDir
{
    /// <summary>
    /// The user profile folder, by the rule Paths.DalvalinHome uses: USERPROFILE when set and
    /// non-empty, else the profile folder .NET reports.
    /// </summary>
    public static string Resolve() =>
        Environment.GetEnvironmentVariable("USERPROFILE") is { Length: > 0 } profile
            ? profile
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
}
