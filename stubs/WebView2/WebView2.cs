// Stand-in for the Microsoft Edge WebView2 runtime (a renderer), which cannot run on these machines.
// No page script runs: the control only paints, as plain text, the current address and the messages
// the host posted to the page.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>The WebView2 WinForms control.</summary>
public class WebView2 : Control
{
    Color _defaultBackgroundColor = Color.White;

    public WebView2()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>
    /// Null until EnsureCoreWebView2Async has run. Declared without a nullable annotation, like the
    /// real SDK, so callers written against it compile without warnings.
    /// </summary>
#nullable disable
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore

    public Color DefaultBackgroundColor
    {
        get => _defaultBackgroundColor;
        set { _defaultBackgroundColor = value; Repaint(); }
    }

    public Uri? Source =>
        CoreWebView2 is { } core && Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? source) ? source : null;

    public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;

    /// <summary>
    /// Creates the core once and raises CoreWebView2InitializationCompleted; later calls do nothing.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return Task.CompletedTask;
        CoreWebView2 = new CoreWebView2(Repaint);
        Repaint();
        CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(true, null));
        return Task.CompletedTask;
    }

    public void Reload()
    {
        if (CoreWebView2 is null)
            throw new InvalidOperationException("The CoreWebView2 is not initialized yet; call EnsureCoreWebView2Async first.");
        CoreWebView2.Reload();
    }

    /// <summary>Invalidates the control, from any thread.</summary>
    void Repaint()
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(Invalidate)); }
            catch (InvalidOperationException) { /* handle went away meanwhile */ }
            return;
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // A transparent DefaultBackgroundColor leaves the ordinary control background showing.
        if (_defaultBackgroundColor.A == 255)
            e.Graphics.Clear(_defaultBackgroundColor);

        IReadOnlyList<string> posted = CoreWebView2?.MessagesPostedToPage ?? Array.Empty<string>();
        var lines = new List<string>
        {
            "WebView2 stand-in: no renderer, no page script.",
            "Address: " + (CoreWebView2?.Source ?? "(not initialized)"),
            $"Messages posted to the page: {posted.Count}",
        };
        // When not all messages fit, the newest ones are shown.
        int lineHeight = Font.Height + 2;
        int room = Math.Max(0, ClientSize.Height / lineHeight - lines.Count);
        for (int i = Math.Max(0, posted.Count - room); i < posted.Count; i++)
            lines.Add(posted[i]);

        int y = 2;
        foreach (string line in lines)
        {
            TextRenderer.DrawText(e.Graphics, line, Font, new Rectangle(4, y, Math.Max(0, ClientSize.Width - 8), lineHeight),
                ForeColor, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            y += lineHeight;
        }
    }
}
