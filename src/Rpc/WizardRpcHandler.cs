/*
 * Exposes the setup wizard's back-end operations as named RPC handlers. Each lambda reads its
 * parameters from a JsonElement through GetString, GetBool and GetStringArray, which turn a
 * missing or mistyped value into null or an empty list. It then saves choices through
 * WizardState.Save, runs CLI work through SsgCli, or drives windows through the injected
 * IWizardHost. Responses are anonymous objects or DTOs carrying an ok flag. The persisted wizard
 * state is the only state the handlers share, and both finish handlers save SetupCompleted before
 * switching windows.
 */
using System.Text.Json;

using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Integration;
using DalvaLin.Desktop.Models;

namespace DalvaLin.Desktop.Rpc;

public sealed class WizardRpcHandler
{
    /// <summary>
    /// Window, directory and dashboard-port operations used by the finish, directory and install
    /// handlers; set once by the constructor.
    /// </summary>
    readonly IWizardHost _host;

    public WizardRpcHandler(IWizardHost host) => _host = host;

    public void Register(IRpcRegistrar reg)
    {
        reg.Register(
            "setProfile",
            async p =>
            {
                // A missing or non-string profile is saved as an empty string, not null.
                string profile = GetString(p, "profile") ?? "";
                WizardState.Save(s => s.Profile = profile);
                return await Ok();
            }
        );

        reg.Register(
            "listAgents",
            async _ =>
            {
                try
                {
                    // Detection results are keyed by agent id. An exception here is caught below
                    // instead of failing the call.
                    Dictionary<string, AdapterDetection> detection = await SsgCli.DetectAgentsAsync();
                    List<AgentMetaDto> agents = AgentMeta
                        .All.Select(m => ToDto(m, detection))
                        .ToList();
                    return new { ok = true, agents };
                }
                catch (Exception ex)
                {
                    Logging.Log($"listAgents detection failed: {ex.Message}");
                    // On failure every agent is still listed with ok = true, only with Detected
                    // and Healthy false.
                    Dictionary<string, AdapterDetection> empty = [];
                    List<AgentMetaDto> agents = AgentMeta.All.Select(m => ToDto(m, empty)).ToList();
                    return new { ok = true, agents };
                }
            }
        );

        reg.Register(
            "setAgent",
            async p =>
            {
                string agent = GetString(p, "agent") ?? "";
                // Find returns null for unknown ids and for the empty string used when agent is
                // missing, so nothing is saved in either case.
                if (AgentMeta.Find(agent) is null)
                {
                    return new { ok = false, error = $"Unknown agent: {agent}" };
                }

                WizardState.Save(s => s.Agent = agent);
                return new { ok = true };
            }
        );

        reg.Register(
            "skipAgent",
            async _ =>
            {
                // Clears any earlier choice. A null agent is how a skipped step is recorded,
                // whereas setAgent never stores null.
                WizardState.Save(s => s.Agent = null);
                return await Ok();
            }
        );

        reg.Register(
            "finishWizard",
            async _ =>
            {
                WizardState.Save(s => s.SetupCompleted = true);
                // The empty path leaves the choice of view to the host. Pending file opens are
                // flushed only after the main window has been requested, and the wizard is closed
                // last.
                _host.ShowMainWindow("");
                _host.FlushPendingFileOpens();
                _host.CloseWizard();
                return await Ok();
            }
        );

        reg.Register(
            "finishWizardToPath",
            async p =>
            {
                WizardState.Save(s => s.SetupCompleted = true);
                string raw = GetString(p, "path") ?? "/";
                // Only paths starting with a slash are passed on: "/settings" stays as is, while
                // "settings" or a missing value becomes "/".
                string normalized = raw.StartsWith("/") ? raw : "/";
                _host.ShowMainWindow(normalized);
                _host.FlushPendingFileOpens();
                _host.CloseWizard();
                return await Ok();
            }
        );

        reg.Register(
            "cliAuthBrowser",
            async _ =>
            {
                // The callback marks AuthCompleted in the saved state; when it runs is up to
                // RunCliAuthAsync.
                CliAuthResult r = await SsgCli.RunCliAuthAsync(
                    ["auth", "login", "--browser"],
                    () => WizardState.Save(s => s.AuthCompleted = true)
                );
                return AuthResponse(r);
            }
        );

        reg.Register(
            "cliAuthInstallToken",
            async p =>
            {
                string rawInput = (GetString(p, "token") ?? "").Trim();
                // Accept either a raw license JWT or an activation deep link.
                // A deep link is unwrapped so the CLI receives the bare JWT on
                // --license instead of the wrapped URL.
                string paste = ArgvRouter.TryParseActivateLicense(rawInput) ?? rawInput;
                // The install-token branch passes the trimmed original input, not the unwrapped
                // value. For "abc123" the args are auth login --install-token=abc123 --json. A
                // JWT, whether pasted directly or unwrapped from a link, goes to auth activate
                // --license instead.
                string[] cliArgs = DesktopApp.LooksLikeLicenseJwt(paste)
                    ? ["auth", "activate", "--license", paste, "--json"]
                    : ["auth", "login", "--install-token=" + rawInput, "--json"];
                CliAuthResult r = await SsgCli.RunCliAuthAsync(
                    cliArgs,
                    () => WizardState.Save(s => s.AuthCompleted = true)
                );
                return AuthResponse(r);
            }
        );

        reg.Register(
            "skipAuth",
            async _ =>
            {
                // Records an explicit false, overwriting a true left by an earlier sign-in.
                WizardState.Save(s => s.AuthCompleted = false);
                return await Ok();
            }
        );

        reg.Register(
            "markComplete",
            async _ =>
            {
                // Unlike finishWizard, this only persists the flag and leaves the windows as they
                // are.
                WizardState.Save(s => s.SetupCompleted = true);
                return await Ok();
            }
        );

        reg.Register(
            "getWizardState",
            async _ =>
            {
                WizardStateData s = WizardState.Load();
                // Returns the four persisted fields. Agent is null after skipAgent, and Profile is
                // empty if setProfile got no string.
                return new WizardStateDto
                {
                    Profile = s.Profile,
                    Agent = s.Agent,
                    AuthCompleted = s.AuthCompleted,
                    SetupCompleted = s.SetupCompleted,
                };
            }
        );

        reg.Register(
            "getAgentToggles",
            async p =>
            {
                string agent = GetString(p, "agentId") ?? "";
                // The catalog is always empty, and hasToggles is true whatever the agent.
                WizardAgentTogglesCatalog catalog = new()
                {
                    Hooks = [],
                    Mcp = [],
                    HookApplicability = [],
                    McpApplicability = [],
                };
                WizardResolvedAgentToggles resolved = new()
                {
                    Hooks = [],
                    Mcp = [],
                };
                // Resolution is by list membership alone. An id in AgentsWithMcp yields one
                // enabled ssg-governance server with the core tool group. An id in AgentsWithHooks
                // yields claude-code-hook = true. Any other id, including an empty one, yields
                // empty maps.
                if (AgentMeta.AgentsWithHooks.Contains(agent))
                    resolved.Hooks["claude-code-hook"] = true;
                if (AgentMeta.AgentsWithMcp.Contains(agent))
                    resolved.Mcp["ssg-governance"] = new WizardMcpServerToggle
                    {
                        Enabled = true,
                        ToolGroups = ["core"],
                    };
                return new
                {
                    ok = true,
                    catalog,
                    resolved,
                    hasToggles = true,
                };
            }
        );

        // Discards the params and reports success without saving anything.
        reg.Register(
            "setAgentToggles",
            // No-op ack.
            async _ => await Ok()
        );

        reg.Register(
            "listHubRulesets",
            async p =>
            {
                HubRulesetsResult r = await SsgCli.ListHubRulesetsAsync(GetString(p, "query"));
                // The cast to object lets the two different anonymous types share one conditional
                // expression.
                return r.Ok ? new { ok = true, rulesets = r.Rulesets } : (object)new { ok = false, error = r.Error };
            }
        );

        reg.Register(
            "getInitPlan",
            async p =>
            {
                string? projectDir = GetString(p, "projectDir");
                string? client = GetString(p, "client");
                // noSmart and noRules are set only by a JSON true. noSelfProtection is set only
                // when selfProtection is a JSON false, so an absent selfProtection leaves
                // protection on.
                bool noSmart = GetBool(p, "noSmart") == true;
                bool noRules = GetBool(p, "noRules") == true;
                bool noSelfProtection = GetBool(p, "selfProtection") == false;
                // Only a missing or non-string projectDir falls back to the host default here.
                projectDir ??= _host.DefaultProjectDir();
                InitPlanResult r = await SsgCli.BuildInitPlanAsync(
                    projectDir, client, noSmart, noRules, noSelfProtection);
                return r.Ok
                    ? new { ok = true, plan = r.Plan, equivalentCommand = r.EquivalentCommand }
                    : (object)new { ok = false, error = r.Error, equivalentCommand = r.EquivalentCommand };
            }
        );

        reg.Register(
            "getDefaultProjectDir",
            async _ =>
            {
                // HOME is tried first, then USERPROFILE, then the platform's user profile folder.
                // cwd is the process's current directory.
                string home = Environment.GetEnvironmentVariable("HOME")
                    ?? Environment.GetEnvironmentVariable("USERPROFILE")
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return new
                {
                    defaultDir = _host.DefaultProjectDir(),
                    home,
                    cwd = Directory.GetCurrentDirectory(),
                };
            }
        );

        reg.Register(
            "pickDirectory",
            async p =>
            {
                string startDir = GetString(p, "startDir") ?? _host.DefaultProjectDir();
                // Both values fall back when absent. The host's tuple comes back as ok, selected
                // and error.
                string title = GetString(p, "title") ?? "Choose where to set up DalvaLin";
                (bool ok, string selected, string error) = _host.PickDirectory(startDir, title);
                return new { ok, selected, error };
            }
        );

        reg.Register(
            "runInstall",
            async p =>
            {
                string? projectDir = GetString(p, "projectDir");
                string? client = GetString(p, "client");
                bool noSmart = GetBool(p, "noSmart") == true;
                bool noRules = GetBool(p, "noRules") == true;
                // Uses the same polarity as getInitPlan: noShortcut is set only when
                // createShortcut is a JSON false, and startAtLogin and acceptTerms each need an
                // explicit true.
                bool noSelfProtection = GetBool(p, "selfProtection") == false;
                bool noShortcut = GetBool(p, "createShortcut") == false;
                bool startAtLogin = GetBool(p, "startAtLogin") == true;
                bool acceptTerms = GetBool(p, "acceptTerms") == true;
                List<string> hubRulesets = GetStringArray(p, "hubRulesets");
                // Here an empty projectDir also falls back to the host default.
                RunInstallResult result = await SsgCli.RunInstallAsync(
                    string.IsNullOrEmpty(projectDir) ? _host.DefaultProjectDir() : projectDir,
                    client,
                    noSmart,
                    noRules,
                    noSelfProtection,
                    acceptTerms,
                    hubRulesets,
                    noShortcut,
                    startAtLogin,
                    _host.DashboardPort,
                    (bool enable) =>
                    {
                        // Lets the installer toggle autostart. Only the method and message of the
                        // returned status are handed back.
                        AutostartStatus status = Autostart.SetEnabled(enable);
                        return (status.Method, status.Message);
                    }
                );
                return new
                {
                    ok = result.Ok,
                    error = result.Error,
                    log = result.Log,
                    equivalentCommand = result.EquivalentCommand,
                    hubInstalled = result.HubInstalled,
                    hubFailed = result.HubFailed,
                };
            }
        );
    }

    /// <summary>
    /// An already-completed task, so handlers can await it uniformly.
    /// </summary>
    static Task<object> Ok() =>
        Task.FromResult<object>(new
        {
            ok = true,
        });

    /// <summary>
    /// Success carries the signed-in email; failure carries the CLI's error.
    /// </summary>
    static object AuthResponse(CliAuthResult r) =>
        r.Ok ? new { ok = true, email = r.Email } : (object)new { ok = false, error = r.Error };

    static AgentMetaDto ToDto(AgentMetaRecord m, Dictionary<string, AdapterDetection> detection)
    {
        // An agent missing from the detection map is reported as neither detected nor healthy.
        bool hasDetection = detection.TryGetValue(m.Id, out AdapterDetection d);
        // When TryGetValue fails, d holds its default value, and the && short-circuit keeps it
        // from being read.
        return new AgentMetaDto
        {
            Id = m.Id,
            DisplayName = m.DisplayName,
            Vendor = m.Vendor,
            Tagline = m.Tagline,
            Accent = m.Accent,
            Glyph = m.Glyph,
            Recommended = m.Recommended,
            Detected = hasDetection && d.Detected,
            Healthy = hasDetection && d.Healthy,
        };
    }

    /// <summary>
    /// Returns null unless p is an object whose property is a JSON string. A number such as 5 or a
    /// JSON null both give null.
    /// </summary>
    static string? GetString(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object
        && p.TryGetProperty(name, out JsonElement v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    // Wizard screen params arrive as a JSON object from the window bridge; tolerate a missing
    // property or a non-object payload by yielding null.
    static bool? GetBool(JsonElement p, string name)
    {
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out JsonElement v))
            return null;
        // Strings such as "true" also give null, so callers comparing with == true or == false
        // treat them like a missing flag.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    static List<string> GetStringArray(JsonElement p, string name)
    {
        var outList = new List<string>();
        if (p.ValueKind != JsonValueKind.Object
            || !p.TryGetProperty(name, out JsonElement v)
            || v.ValueKind != JsonValueKind.Array)
        {
            // An absent or non-array value yields an empty list, never null.
            return outList;
        }

        foreach (JsonElement el in v.EnumerateArray())
        {
            // Non-string elements are skipped: ["a", 3, null, "b"] gives ["a", "b"].
            if (el.ValueKind == JsonValueKind.String && el.GetString() is { } s)
                outList.Add(s);
        }
        return outList;
    }
}
