using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop;

/// <summary>The default project folder the first-run wizard offers.</summary>
public static class ProjectDir
{
    /// <summary>The user profile folder: the one that holds the DalvaLin home.</summary>
    public static string Resolve() => Path.GetDirectoryName(Paths.DalvalinHome())!;
}
