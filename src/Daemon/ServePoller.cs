using System.Net.Http;
using System.Text.Json;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Daemon;

/// <summary>
/// The loop both serve pollers share: one GET of <c>path</c> on the running ssg serve (with the
/// bearer token) at once and then every <see cref="IntervalMs"/>, nothing while the port is null.
/// A failed poll is logged once per failure streak and leaves the last state as it was.
/// </summary>
public abstract class ServePoller<T>
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    /// <summary>Time between polls; tests shrink it.</summary>
    internal int IntervalMs = 3000;

    private readonly Func<int?> _getPort;
    private readonly Func<string?> _readToken;
    private readonly string _label;
    private readonly string _path;
    private bool _failing;

    protected ServePoller(Func<int?> getPort, Func<string?> readToken, string label, string path)
    {
        _getPort = getPort;
        _readToken = readToken;
        _label = label;
        _path = path;
    }

    /// <summary>Reads the answer; throws InvalidDataException when it has the wrong shape.</summary>
    protected abstract T Parse(JsonElement root);

    /// <summary>Acts on a good answer.</summary>
    protected abstract void OnAnswer(T answer);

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
                    catch (Exception ex) when (!ct.IsCancellationRequested) { Logging.Log($"{_label}: poll failed: {ex}"); }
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
        T answer;
        try
        {
            answer = await FetchAsync(port, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            if (!_failing) Logging.Log($"{_label}: GET {_path} on port {port} failed: {ex.GetType().Name}: {ex.Message}");
            _failing = true;
            return;
        }
        _failing = false;
        OnAnswer(answer);
    }

    private async Task<T> FetchAsync(int port, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(2_000);
        using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}{_path}");
        var token = _readToken();
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
        return Parse(doc.RootElement);
    }
}
