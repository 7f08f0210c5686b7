namespace DalvaLin.Desktop.Core;

/// <summary>
/// Reads the local bearer token the ssg daemon writes to <c>&lt;home&gt;/run/daemon.token</c>.
/// </summary>
public static class TokenReader
{
    /// <summary>
    /// The trimmed token, or null when the file is absent, empty or unreadable.
    /// </summary>
    public static string? ReadToken()
    {
        var path = Path.Combine(Paths.DalvalinHome(), "run", "daemon.token");
        try
        {
            if (!File.Exists(path)) return null;
            var token = File.ReadAllText(path).Trim();
            return token.Length == 0 ? null : token;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception ex)
        {
            Logging.Log($"daemon token unreadable at {path}: {ex.Message}");
            return null;
        }
    }
}
