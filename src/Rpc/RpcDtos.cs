/*
 * Defines the shared JSON settings and the plain data shapes that carry setup progress, wizard
 * state, agent and ruleset listings, and wizard plan previews with per-file diffs. The types hold
 * no logic; Json.Options decides how they map to JSON, so names are written in camelCase, read
 * without regard to case, and null properties are left out when writing.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace DalvaLin.Desktop.Rpc;

public static class Json
{
    /// <summary>
    /// Serializing with these options turns Status into "status", and a SetupStatus with only
    /// Status set to "ok" comes out as {"status":"ok"} because the null Stage, Message, Percent,
    /// Bytes, Total and SubscribeUrl are skipped.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

public sealed class SetupStatus
{
    public string? Stage { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Percent, Bytes and Total are nullable, so a progress update can carry any subset of them and
    /// the absent ones never reach the JSON.
    /// </summary>
    public int? Percent { get; set; }
    public long? Bytes { get; set; }
    public long? Total { get; set; }
    public string? SubscribeUrl { get; set; }
    /// <summary>
    /// Status is the one non-nullable member of this shape; it starts as an empty string rather
    /// than null, so it is written even when never set.
    /// </summary>
    public string Status { get; set; } = "";
}

public sealed class WizardStateDto
{
    public string? Profile { get; set; }
    public string? Agent { get; set; }
    public bool? AuthCompleted { get; set; }
    public bool SetupCompleted { get; set; }
}

public sealed class AgentMetaDto
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string Accent { get; set; } = "";
    public string Glyph { get; set; } = "";
    public bool? Recommended { get; set; }
    public bool Detected { get; set; }
    public bool Healthy { get; set; }
}

public sealed class HubRulesetDto
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    public List<string> Technologies { get; set; } = new();
    public int RuleCount { get; set; }
    public int DownloadCount { get; set; }
}

public sealed class WizardDiffLine
{
    public string Kind { get; set; } = "";
    public int LineNumber { get; set; }
    public string Text { get; set; } = "";
}

public sealed class WizardFileDiff
{
    public string Path { get; set; } = "";
    public string Kind { get; set; } = "";
    public int Added { get; set; }
    public int Removed { get; set; }
    public bool Unchanged { get; set; }
    /// <summary>
    /// Starts as an empty list, so a diff with no lines serializes as an empty array instead of
    /// being omitted.
    /// </summary>
    public List<WizardDiffLine> Hunks { get; set; } = new();
}

public sealed class WizardPlanFileOp
{
    public string Path { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Detail { get; set; } = "";
    public WizardFileDiff? PredictedDiff { get; set; }
    public string Revert { get; set; } = "";
    public string? ContentSample { get; set; }
}

public sealed class WizardPlanAdapterTouch
{
    public string Path { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool Existed { get; set; }
}

public sealed class WizardPlanAdapterOp
{
    public string Name { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Touches { get; set; } = new();
    /// <summary>
    /// Unlike Touches, which starts empty and is therefore always written, TouchedPaths stays null
    /// unless assigned and is then left out of the JSON.
    /// </summary>
    public List<WizardPlanAdapterTouch>? TouchedPaths { get; set; }
    public string Revert { get; set; } = "";
}

public sealed class WizardSmartDetection
{
    public bool Enabled { get; set; }
    public List<string> Rulesets { get; set; } = new();
    public string Summary { get; set; } = "";
}

public sealed class WizardAutostartPlan
{
    public bool Enabled { get; set; }
    public string Platform { get; set; } = "";
    public string Revert { get; set; } = "";
}

public sealed class WizardDoc
{
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
}
