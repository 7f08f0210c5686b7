/*
 * Tests SsgCli's parsing of ssg CLI output without running the CLI. WithCli sets CaptureSplitHook
 * to return a fixed exit code, stdout and stderr and to record the arguments, then clears the hook
 * in finally so it cannot leak into other tests.
 */
using DalvaLin.Desktop.Rpc;

namespace DalvaLin.Desktop.Tests;

public class CliBridgeParsingTests
{
    static async Task<T> WithCli<T>(int? code, string stdout, string stderr, Func<Task<T>> run, List<string>? argsSeen = null)
    {
        SsgCli.CaptureSplitHook = (_, args, _, _) =>
        {
            argsSeen?.AddRange(args);
            return Task.FromResult(new SsgCli.SplitCapture(code, stdout, stderr, null));
        };
        try { return await run(); }
        finally { SsgCli.CaptureSplitHook = null; }
    }

    [Fact]
    public async Task InitListKeepsKnownAgentsWithTheirMarkers()
    {
        using var home = new TestHome();
        var args = new List<string>();
        // Exit code 2 is still parsed and CRLF line ends are handled. Each indented line is an
        // agent id: "detected" sets the first flag, a ✓ gives true for the second and "unhealthy"
        // false. Unknown ids such as mystery-agent and the header and footer are dropped.
        var map = await WithCli(2,
            "Available adapters:\r\n  claude-code [detected ✓]\r\n  cursor [detected, unhealthy]\r\n  codex\r\n" +
            "  mystery-agent [detected]\r\nRun ssg init --client=<id> to wire one.\r\n", "", SsgCli.DetectAgentsAsync, args);
        Assert.Equal(new[] { "init", "--list" }, args);
        Assert.Equal(new Dictionary<string, AdapterDetection>
        {
            ["claude-code"] = new(true, true),
            ["cursor"] = new(true, false),
            ["codex"] = new(false, false),
        }, map);
    }

    [Fact]
    public async Task HubSearchSkipsEntriesWithoutIdAndDefaultsFields()
    {
        using var home = new TestHome();
        var args = new List<string>();
        // The query is trimmed before it becomes an argument. Entries without a string id are
        // skipped. A missing title falls back to the id and a missing author to "unknown", a
        // rule_count too large for an int reads 0, and non-string technologies are dropped.
        var r = await WithCli(0, """
            [{"id":"react","title":"React","author":"ann","technologies":["js",1],"rule_count":12,"download_count":5},
             {"id":"bare","rule_count":3000000000},
             {"title":"no id"}, {"id":5}, "loose"]
            """, "", () => SsgCli.ListHubRulesetsAsync(" web "), args);
        Assert.Equal(new[] { "hub", "search", "web", "--json" }, args);
        Assert.True(r.Ok);
        Assert.Equal(new[] { "react|React|ann|js|12|5", "bare|bare|unknown||0|0" },
            r.Rulesets.Select(d => $"{d.Id}|{d.Title}|{d.Author}|{string.Join(",", d.Technologies)}|{d.RuleCount}|{d.DownloadCount}"));
    }

    /// <summary>
    /// An object root with exit 0 succeeds with no rulesets. A nonzero exit fails even when the
    /// JSON is valid: stderr supplies the error, an empty stderr gives "exited N", and truncated
    /// JSON gives the parse error.
    /// </summary>
    [Theory]
    [InlineData(0, "{\"rulesets\":[{\"id\":\"x\"}]}", "", true, null)]
    [InlineData(3, "[]", "hub unreachable\n", false, "hub unreachable")]
    [InlineData(3, "", "", false, "ssg hub search exited 3")]
    [InlineData(0, "[{\"id\":", "", false, "Failed to parse hub search JSON")]
    public async Task HubSearchFailuresAndNonArrayRoot(int code, string stdout, string stderr, bool ok, string? error)
    {
        using var home = new TestHome();
        var r = await WithCli(code, stdout, stderr, () => SsgCli.ListHubRulesetsAsync(""));
        Assert.Equal(ok, r.Ok);
        if (ok) Assert.Empty(r.Rulesets);
        else Assert.StartsWith(error!, r.Error);
    }
}
