using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Ui;

/// <summary>
/// User notifications, shown as a balloon on the tray icon. Callable from any thread; never throws.
/// </summary>
public static class Toasts
{
    /// <summary>
    /// Show <paramref name="title"/>/<paramref name="body"/> as a tray balloon with no click action;
    /// logs instead when there is no tray.
    /// </summary>
    public static void ShowNotification(string title, string body)
    {
        try
        {
            TrayController? tray = TrayController.Current;
            if (tray is null)
            {
                Logging.Log($"toast: no tray icon, notification not shown: {title}");
                return;
            }
            tray.Post(() => tray.ShowBalloon(title, body, null));
        }
        catch (Exception ex)
        {
            Logging.Log($"toast: showing '{title}' failed: {ex}");
        }
    }
}
