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
public sealed class TerminalExecPoller : ServePoller<List<string>>
{
    private readonly Action<TerminalExecStarted> _onExecStarted;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public TerminalExecPoller(Func<int?> getPort, Func<string?> readToken, Action<TerminalExecStarted> onExecStarted)
        : base(getPort, readToken, "terminal-exec", "/api/exec/sessions")
    {
        _onExecStarted = onExecStarted;
    }

    protected override List<string> Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("sessions", out var sessions)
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

    protected override void OnAnswer(List<string> active)
    {
        foreach (var id in active)
        {
            if (!_seen.Add(id)) continue;
            Logging.Log($"terminal-exec: session {id} started");
            _onExecStarted(new TerminalExecStarted(id));
        }
    }
}
