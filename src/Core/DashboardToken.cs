namespace DalvaLin.Desktop.Core;

/// <summary>
/// Adds the local daemon token (<see cref="TokenReader.ReadToken"/>) to a dashboard URL so the
/// loopback dashboard accepts the window.
/// </summary>
public static class DashboardToken
{
    /// <summary>
    /// <paramref name="url"/> with <c>token=&lt;escaped token&gt;</c> appended to its query (before
    /// any #fragment); unchanged when there is no token.
    /// </summary>
    public static string WithDashboardToken(string url)
    {
        string? token = TokenReader.ReadToken();
        if (string.IsNullOrEmpty(token)) return url;

        int hash = url.IndexOf('#');
        string head = hash >= 0 ? url.Substring(0, hash) : url;
        string fragment = hash >= 0 ? url.Substring(hash) : "";
        string separator = head.IndexOf('?') < 0 ? "?" : head.EndsWith("?") || head.EndsWith("&") ? "" : "&";
        return head + separator + "token=" + Uri.EscapeDataString(token) + fragment;
    }
}
