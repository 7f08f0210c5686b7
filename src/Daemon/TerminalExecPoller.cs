using System.Net.Http;
using System.Text.Json;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Daemon;

/// <summary>A terminal session that became active on the serve.</summary>
public sealed record TerminalExecStarted(string? SessionId);

/// <summary>
/// Polls the running ssg serve for terminal exec sessions:
/// <code>
/// GET http://127.0.0.1:&lt;port&gt;/api/exec/sessions   (Authorization: Bearer &lt;token from readToken&gt;)
/// 200 {"sessions":[{"id":"s1","active":true}]}
/// </code>
/// Each active session id is reported once, the first time it is seen. Nothing is asked while the
/// port is null.
/// </summary>
public sealed class TerminalExecPoller
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    /// <summary>Time between polls; tests shrink it.</summary>
    internal int IntervalMs = 3000;

    private readonly Func<int?> _getPort;
    private readonly Func<string?> _readToken;
    private readonly Action<TerminalExecStarted> _onExecStarted;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private bool _failing;

    public TerminalExecPoller(Func<int?> getPort, Func<string?> readToken, Action<TerminalExecStarted> onExecStarted)
    {
        _getPort = getPort;
        _readToken = readToken;
        _onExecStarted = onExecStarted;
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
                    catch (Exception ex) when (!ct.IsCancellationRequested) { Logging.Log($"terminal-exec: poll failed: {ex}"); }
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
        List<string> active;
        try
        {
            active = await FetchActiveAsync(port, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            if (!_failing) Logging.Log($"terminal-exec: GET /api/exec/sessions on port {port} failed: {ex.GetType().Name}: {ex.Message}");
            _failing = true;
            return;
        }
        _failing = false;
        foreach (var id in active)
        {
            if (!_seen.Add(id)) continue;
            Logging.Log($"terminal-exec: session {id} started");
            _onExecStarted(new TerminalExecStarted(id));
        }
    }

    private async Task<List<string>> FetchActiveAsync(int port, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(2_000);
        using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/api/exec/sessions");
        var token = _readToken();
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("sessions", out var sessions)
            || sessions.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("answer carries no sessions array");
        var active = new List<string>();
        foreach (var s in sessions.EnumerateArray())
        {
            if (s.ValueKind == JsonValueKind.Object
                && s.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True
                && s.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                && id.GetString() is { Length: > 0 } sid)
                active.Add(sid);
        }
        return active;
    }
}
