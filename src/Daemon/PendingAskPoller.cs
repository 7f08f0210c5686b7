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
public sealed class PendingAskPoller : ServePoller<int>
{
    private readonly Action<string, string, string> _showBalloon;
    private readonly Action<int> _onCountChanged;
    private int _lastCount;

    public PendingAskPoller(Func<int?> getPort, Action<string, string, string> showBalloon, Action<int> onCountChanged)
        : base(getPort, TokenReader.ReadToken, "pending-asks", "/api/asks/pending")
    {
        _showBalloon = showBalloon;
        _onCountChanged = onCountChanged;
    }

    protected override int Parse(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("count", out var el)
            && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var count) && count >= 0)
            return count;
        throw new InvalidDataException("answer carries no count");
    }

    protected override void OnAnswer(int count)
    {
        if (count == _lastCount) return;
        int previous = _lastCount;
        _lastCount = count;
        _onCountChanged(count);
        if (count > previous)
            _showBalloon("DalvaLin", $"{count} agent action(s) waiting for your approval", "pending-approval");
    }
}
