namespace DalvaLin.Desktop.Ui;

/// <summary>
/// Navigation rules for DesktopWindow: the app's virtual host (https) and the loopback dashboard
/// (http on 127.0.0.1 / localhost, any port) stay in the window, as does about:blank; other
/// absolute http(s) URLs go to the default browser; anything else is dropped.
/// </summary>
public static class UrlPolicy
{
    public static bool IsInternal(string? url)
    {
        if (string.Equals(url, "about:blank", StringComparison.OrdinalIgnoreCase)) return true;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps)
            return string.Equals(uri.Host, WebHost.VirtualHost, StringComparison.OrdinalIgnoreCase);
        if (uri.Scheme == Uri.UriSchemeHttp)
            return uri.Host == "127.0.0.1"
                || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
        return false;
    }

    public static bool ShouldOpenExternally(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        return !IsInternal(url);
    }
}
