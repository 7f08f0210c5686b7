using System.Text.Json;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Rpc;

/// <summary>
/// Result of `getInitPlan` — the wizard's payload response. Carries either the
/// parsed plan JSON (raw, as the dalvalin CLI emitted it) or an error message.
/// </summary>
public sealed record InitPlanResult(
    bool Ok,
    WizardInitPlan? Plan,
    string? EquivalentCommand,
    string? Error);

/// <summary>
/// Mirrors the `plan` JSON object emitted by `dalvalin init --plan <payload>`.
/// Fields are dynamic (the CLI may add new keys) — we parse what the wizard needs.
/// </summary>
public sealed class WizardInitPlan
{
    /// <summary>
    /// Defaults are empty strings and empty collections, so a plan missing keys deserializes
    /// without nulls in these members.
    /// </summary>
    public string Cwd { get; set; } = "";
    public List<WizardPlanFileOp> Files { get; set; } = new();
    public List<WizardPlanAdapterOp> Adapters { get; set; } = new();
    /// <summary>
    /// Never null after construction, so readers can reach its members without a null check even
    /// when the key is absent.
    /// </summary>
    public WizardSmartDetection SmartDetection { get; set; } = new();
    public WizardAutostartPlan Autostart { get; set; } = new();
    public List<WizardDoc> Docs { get; set; } = new();
    /// <summary>
    /// Empty when the plan gives no rollback command.
    /// </summary>
    public string RollbackCommand { get; set; } = "";
}

/// <summary>
/// Result of `runInstall` — the wizard's "go" click.
/// </summary>
public sealed record RunInstallResult(
    bool Ok,
    string? Error,
    string? Log,
    string EquivalentCommand,
    List<string> HubInstalled,
    List<string> HubFailed);

/// <summary>
/// Single per-hook entry in the catalog. The wizard renders these as labelled
/// toggles; `id` becomes the `hooks` key in the `--plan` payload.
/// </summary>
public sealed class WizardHookSpec
{
    /// <summary>
    /// Must match the keys used in HookApplicability lists and in WizardResolvedAgentToggles.Hooks,
    /// or the toggle will not line up with its adapter.
    /// </summary>
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Description { get; set; } = "";
    public string? WhyNeeded { get; set; }
    public string? Impact { get; set; }
    public string? Metric { get; set; }
}

/// <summary>
/// MCP server + its addressable tool groups. Each tool group has its own hub
/// toggle so the user can enable `code` while leaving `playwright` off if they
/// don't write UI work.
/// </summary>
public sealed class WizardMcpToolGroup
{
    /// <summary>
    /// Ids listed here are what WizardMcpServerToggle.ToolGroups holds for an enabled server.
    /// </summary>
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
}

public sealed class WizardMcpSpec
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public List<WizardMcpToolGroup> ToolGroups { get; set; } = new();
    public string? WhyNeeded { get; set; }
    public string? Impact { get; set; }
    public string? Metric { get; set; }
}

/// <summary>
/// Catalog sent to the wizard via `getAgentToggles`. Hooks and MCP
/// servers are flat lists; applicability maps adapter id → list of hook or
/// MCP ids that adapter supports. The wizard uses this to disable per-adapter
/// toggle checkboxes for capabilities the active adapter doesn't implement.
/// </summary>
public sealed class WizardAgentTogglesCatalog
{
    public List<WizardHookSpec> Hooks { get; set; } = new();
    public List<WizardMcpSpec> Mcp { get; set; } = new();
    /// <summary>
    /// Keyed by adapter id. An adapter with no entry gives no applicability list, so callers have
    /// to decide how to treat a missing key.
    /// </summary>
    public Dictionary<string, List<string>> HookApplicability { get; set; } = new();
    public Dictionary<string, List<string>> McpApplicability { get; set; } = new();
}

/// <summary>
/// Resolved per-adapter toggle map consumed by the install pipeline. Hooks
/// map flat id → enabled; MCP servers map serverId → (enabled, tool group
/// child consent map). Built from the wizard plan payload + adapter
/// applicability filter.
/// </summary>
public sealed class WizardResolvedAgentToggles
{
    /// <summary>
    /// Keyed by hook id, and holds only hooks that pass the applicability filter for the active
    /// adapter.
    /// </summary>
    public Dictionary<string, bool> Hooks { get; set; } = new();
    public Dictionary<string, WizardMcpServerToggle> Mcp { get; set; } = new();
}

public sealed class WizardMcpServerToggle
{
    /// <summary>
    /// ToolGroups carries consent per group, but it only counts when Enabled is true.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// Holds the ids of the consented groups. An empty list with Enabled true means the server is
    /// on with no group consented.
    /// </summary>
    public List<string> ToolGroups { get; set; } = new();
}

/// <summary>
/// Result of `runCliAuth` — drives the sign-in surface before the
/// wizard opens. Carries the signed-in email or an error message.
/// </summary>
public sealed record CliAuthResult(
    bool Ok,
    string? Email,
    string? Error);

/// <summary>
/// Result of `listHubRulesets` — the wizard's git tab renders this as
/// pill-chips.
/// </summary>
public sealed record HubRulesetsResult(
    bool Ok,
    List<HubRulesetDto> Rulesets,
    string? Error);

/// <summary>
/// Result of `detectAdapters` — probe surface for the wizard's
/// adapter pill row. Each entry maps `adapter_name → { detected, healthy }`.
/// </summary>
public readonly record struct AdapterDetection(bool Detected, bool Healthy);
