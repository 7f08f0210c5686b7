// Part of the ssg engine stand-in: the ruleset hub, read from hub-index.json beside ssg.exe.

using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvaLin.Ssg.Stub;

/// <summary>One ruleset of the hub index.</summary>
internal sealed class Ruleset
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("author")] public string Author { get; set; } = "";
    [JsonPropertyName("technologies")] public List<string> Technologies { get; set; } = new();
    [JsonPropertyName("rule_count")] public int RuleCount { get; set; }
    [JsonPropertyName("download_count")] public int DownloadCount { get; set; }
    [JsonPropertyName("rules")] public List<string> Rules { get; set; } = new();
}

/// <summary>`hub search` and `hub pull`.</summary>
internal static class Hub
{
    internal static List<Ruleset> Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "hub-index.json");
        if (!File.Exists(path)) throw new CliException($"ruleset index not found: {path}", 1);
        try
        {
            return JsonSerializer.Deserialize<List<Ruleset>>(File.ReadAllText(path)) ?? new();
        }
        catch (JsonException ex)
        {
            throw new CliException($"ruleset index {path} is not valid: {ex.Message}", 1);
        }
    }

    public static int Search(IEnumerable<string> argv)
    {
        var a = new Args(argv, "--json");
        if (a.Positional.Count > 1) throw new CliException("hub search takes at most one query");
        var query = a.Positional.FirstOrDefault() ?? "";
        var hits = Load().Where(r => Matches(r.Id, query) || Matches(r.Title, query) || r.Technologies.Any(t => Matches(t, query))).ToList();

        if (a.Has("--json"))
        {
            var entries = hits.Select(r => new
            {
                id = r.Id,
                title = r.Title,
                author = r.Author,
                technologies = r.Technologies,
                rule_count = r.RuleCount,
                download_count = r.DownloadCount,
            });
            Console.WriteLine(JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }

        if (hits.Count == 0)
        {
            Console.WriteLine($"no rulesets match \"{query}\"");
            return 0;
        }
        var idWidth = Math.Max(2, hits.Max(r => r.Id.Length));
        var titleWidth = Math.Max(5, hits.Max(r => r.Title.Length));
        Console.WriteLine($"{"ID".PadRight(idWidth)}  {"TITLE".PadRight(titleWidth)}  {"RULES",5}  {"DOWNLOADS",9}  TECHNOLOGIES");
        foreach (var r in hits)
            Console.WriteLine($"{r.Id.PadRight(idWidth)}  {r.Title.PadRight(titleWidth)}  {r.RuleCount,5}  {r.DownloadCount,9}  {string.Join(", ", r.Technologies)}");
        return 0;
    }

    public static int Pull(IEnumerable<string> argv)
    {
        var a = new Args(argv, "--path=");
        var dir = a.Value("--path");
        if (a.Positional.Count != 1 || string.IsNullOrWhiteSpace(dir))
            throw new CliException("hub pull needs <id> --path=<dir>");
        var id = a.Positional[0];
        var ruleset = Load().FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
        if (ruleset == null)
        {
            Console.Error.WriteLine($"unknown ruleset: {id}");
            return 1;
        }

        Directory.CreateDirectory(dir!);
        var file = Path.Combine(Path.GetFullPath(dir!), ruleset.Id + ".rules");
        File.WriteAllText(file, RulesText(ruleset));
        Console.WriteLine($"pulled {ruleset.Id} ({ruleset.Rules.Count} rules) by {ruleset.Author} -> {file}");
        return 0;
    }

    /// <summary>The text a pull writes: a header naming the ruleset, then one rule per line.</summary>
    internal static string RulesText(Ruleset r) =>
        $"# {r.Title} ({r.Id}) by {r.Author}\n" + string.Concat(r.Rules.Select(rule => rule + "\n"));

    private static bool Matches(string value, string query) =>
        value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
}
