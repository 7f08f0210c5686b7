namespace DalvaLin.Desktop.Daemon;

/// <summary>
/// Thrown when <c>ssg</c> reports that a valid license is required. Carries the subscribe URL
/// so the caller can open it in the system browser.
/// </summary>
public sealed class LicenseRequiredException : Exception
{
    /// <summary>
    /// Opened by the caller in the system browser, so it must be a full absolute URL.
    /// </summary>
    public string SubscribeUrl { get; }

    public LicenseRequiredException(string subscribeUrl)
        : base("A DalvaLin subscription is required to use ssg.") => SubscribeUrl = subscribeUrl;
}
