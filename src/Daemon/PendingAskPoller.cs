using System.Net.Http;
using System.Text.Json;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Daemon;

/// <summary>
/// Polls the running ssg serve for agent actions waiting for the user's approval:
/// <code>
/// GET http://127.0.0.1:&lt;port&gt;/api/asks/pending   (Authorization: Bearer &lt;daemon token&gt;)
/// 200 {"count":2}
/// </code>
/// Reports the count when it changes, and shows a balloon (click action <c>pending-approval</c>)
/// when it rises. Nothing is asked while the port is null.
/// </summary>
public sealed class PendingAskPoller
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    /// <summary>Time between polls; tests shrink it.</summary>
    internal int IntervalMs = 3000;

    private readonly Func<int?> _getPort;
    private readonly Action<string, string, string> _showBalloon;
    private readonly Action<int> _onCountChanged;
    private int _lastCount;
    private bool _failing;

    public PendingAskPoller(Func<int?> getPort, Action<string, string, string> showBalloon, Action<int> onCountChanged)
    {
        _getPort = getPort;
        _showBalloon = showBalloon;
        _onCountChanged = onCountChanged;
    }

    /// <summary>Starts polling at once and then every <see cref="IntervalMs"/>; cancel the result to stop.</summary>
    public CancellationTokenSource Start()
    {
        var cts = new CancellationTokenSource();
        var ct = cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    try { await PollOnceAsync(ct).ConfigureAwait(false); }
                    catch (Exception ex) when (!ct.IsCancellationRequested) { Logging.Log($"pending-asks: poll failed: {ex}"); }
                    await Task.Delay(IntervalMs, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // stopped
            }
        });
        return cts;
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        if (_getPort() is not int port) return;
        int count;
        try
        {
            count = await FetchCountAsync(port, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // One log line per failure streak; the last count stays as it was.
            if (!_failing) Logging.Log($"pending-asks: GET /api/asks/pending on port {port} failed: {ex.GetType().Name}: {ex.Message}");
            _failing = true;
            return;
        }
        _failing = false;
        if (count == _lastCount) return;
        int previous = _lastCount;
        _lastCount = count;
        _onCountChanged(count);
        if (count > previous)
            _showBalloon("DalvaLin", $"{count} agent action(s) waiting for your approval", "pending-approval");
    }

    private static async Task<int> FetchCountAsync(int port, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(2_000);
        using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/api/asks/pending");
        var token = TokenReader.ReadToken();
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
        if (doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty("count", out var el)
            && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var count) && count >= 0)
            return count;
        throw new InvalidDataException("answer carries no count");
    }
}
