using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Paths = DalvaLin.Desktop.Core.Paths;
using DalvaLin.Desktop.Models;
using static DalvaLin.Desktop.Core.Logging;
using static DalvaLin.Desktop.Core.SsgPath;
using static DalvaLin.Desktop.Core.TokenReader;

namespace DalvaLin.Desktop.Rpc;

// Spawns the ssg CLI for the setup wizard: dry-run init plans, installs,
// hub ruleset search/pull, agent detection and sign-in.

internal readonly record struct SsgCapture(bool Ok, int? Code, string Out, string SpawnError);

public static class SsgCli
{
    // Looks like an SSG hub ruleset id: 1-63 lowercase alphanumeric /
    // hyphen chars, must start with a letter or digit. Uppercase accepted
    // to be lenient.
    public static readonly Regex HubRulesetIdRe = new(@"^[a-z0-9][a-z0-9-]{0,62}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Email-shaped token used to detect a signed-in account from
    // `ssg auth login --browser --no-browser` output. Compiled+static so the
    // pattern is built once on type init, not per call.
    private static readonly Regex EmailRe = new(@"[\w.+\-]+@[\w.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);

    // One adapter line from `ssg init --list`: the adapter id, optionally
    // followed by a `[detected]` / `[detected, unhealthy]` marker.
    private static readonly Regex LineMarkerRe = new(@"^\s*([\w\-]+)(\s+\[detected(?:,\s*unhealthy)?\s*✓?\s*\])?", RegexOptions.Compiled);

    // First https:// URL in ssg auth login output. Used to open the browser
    // the instant the URL appears on stdout, without waiting for the process
    // to finish.
    private static readonly Regex AuthUrlRe = new(@"https://\S+", RegexOptions.Compiled);

    // Interception hook for tests: when set, RunSsgCaptureSplitAsync returns the
    // hook's capture instead of spawning the ssg binary. The onUrl callback is
    // still fed from the captured stdout so URL-open logic fires in that mode too.
    internal static Func<string, IReadOnlyList<string>, string?, string, Task<SplitCapture>>?
        CaptureSplitHook;

    // Overrideable so tests observe the auth-url open without launching a real
    // browser. Production code leaves it null and falls through to Process.
    internal static Action<string>? BrowserOpener;

    /// <summary>
    /// Keeps stdout and stderr apart for callers that parse stdout as JSON or scan it for a URL or
    /// email.
    /// </summary>
    internal readonly record struct SplitCapture(int? Code, string Stdout, string Stderr, string SpawnError);

    public static async Task<InitPlanResult> BuildInitPlanAsync(
        string projectDir,
        string client,
        bool noSmart,
        bool noRules,
        bool noSelfProtection)
    {
        var ssg = ResolveSsgBinary();
        if (ssg == null)
            return new InitPlanResult(false, null, null, "ssg binary not found");

        // --dry-run makes this a preview only, with nothing written. --no-autostart matches the
        // real install, which handles autostart itself through setAutostart.
        var args = new List<string> { "init", "--json", "--dry-run", "--no-autostart" };
        if (noSmart) args.Add("--no-smart");
        if (noRules) args.Add("--no-rules");
        if (noSelfProtection) args.Add("--no-self-protection");
        if (!string.IsNullOrEmpty(client)) args.Add($"--client={client}");

        // This is display text for the user to copy. It is not quoted, and the process itself gets
        // its arguments through ArgumentList.
        var equivalentCommand = "ssg " + string.Join(" ", args);

        var cap = await RunSsgCaptureSplitAsync(ssg, args, projectDir, "ssg init --json --dry-run");
        if (cap.SpawnError != null)
            return new InitPlanResult(false, null, equivalentCommand, cap.SpawnError);
        if (cap.Code != 0)
        {
            // Stderr is preferred as the message. Stdout is reserved for the JSON plan and is not
            // shown on failure.
            var err = cap.Stderr.Trim();
            return new InitPlanResult(false, null, equivalentCommand, err.Length > 0 ? err : $"ssg exited {cap.Code}");
        }

        try
        {
            var plan = JsonSerializer.Deserialize<WizardInitPlan>(cap.Stdout, Json.Options);
            // A JSON document of literal "null" deserializes to null without throwing, so it is
            // handled separately from parse exceptions.
            if (plan == null)
                return new InitPlanResult(false, null, equivalentCommand, "Failed to parse ssg init JSON: null");
            return new InitPlanResult(true, plan, equivalentCommand, null);
        }
        catch (Exception ex)
        {
            return new InitPlanResult(false, null, equivalentCommand, $"Failed to parse ssg init JSON: {ex.Message}");
        }
    }

    public static async Task<RunInstallResult> RunInstallAsync(
        string projectDir,
        string client,
        bool noSmart,
        bool noRules,
        bool noSelfProtection,
        bool acceptTerms,
        IReadOnlyList<string> hubRulesets,
        bool removeDesktopShortcut,
        bool? startAtLogin,
        int? dashboardPort,
        Func<bool, (string Status, string Message)> setAutostart)
    {
        var ssg = ResolveSsgBinary();
        if (ssg == null)
            return new RunInstallResult(false, "ssg binary not found", null, null, null, null);
        if (!Directory.Exists(projectDir))
            return new RunInstallResult(false, $"Directory does not exist: {projectDir}", null, null, null, null);

        // Unlike the preview, this run passes --yes and omits --dry-run and --json, so it really
        // installs and its output is plain text for the log.
        var args = new List<string> { "init", "--yes", "--no-autostart" };
        if (noSmart) args.Add("--no-smart");
        if (noRules) args.Add("--no-rules");
        if (noSelfProtection) args.Add("--no-self-protection");
        if (acceptTerms) args.Add("--accept-terms");
        if (!string.IsNullOrEmpty(client)) args.Add($"--client={client}");

        var equivalentCommand = "ssg " + string.Join(" ", args);

        Log($"runInstall: {equivalentCommand} (cwd={projectDir})");

        var init = await RunSsgCaptureAsync(ssg, args, projectDir, "ssg init");
        if (init.SpawnError != null)
            return new RunInstallResult(false, init.SpawnError, null, equivalentCommand, null, null);
        // A non-zero init exit stops before any hub pulls, the shortcut removal or the autostart
        // change. The combined CLI output becomes the error message when there is any.
        if (!init.Ok)
        {
            var msg = init.Out.Length > 0 ? init.Out : $"ssg init exited {init.Code}";
            return new RunInstallResult(false, msg, init.Out, equivalentCommand, null, null);
        }

        var log = init.Out;
        var hubInstalled = new List<string>();
        var hubFailed = new List<string>();
        var hubRulesPath = Path.Combine(Paths.DalvalinHome(), "rules");
        foreach (var id in hubRulesets)
        {
            // Ids are validated before being passed as a CLI argument. An invalid id is reported
            // as failed without spawning anything, so it cannot be read as an option such as
            // "--path".
            if (!HubRulesetIdRe.IsMatch(id))
            {
                hubFailed.Add(id);
                continue;
            }
            // `--path` is intentionally pinned at the rules folder under the app's home
            // directory so rulesets land where the daemon reads them, regardless of the
            // project directory the install runs in.
            var hubPull = await RunSsgCaptureAsync(ssg, new[] { "hub", "pull", id, $"--path={hubRulesPath}" }, projectDir, $"ssg hub pull {id}");
            // When the pull produced no output, the spawn error (if any) goes into the log, so a
            // failed pull still leaves a trace.
            var hubOut = hubPull.Out.Length > 0 ? hubPull.Out : (hubPull.SpawnError ?? "");
            log += $"\n\n$ ssg hub pull {id} --path={hubRulesPath}\n{hubOut}";
            // A pull counts as installed only on exit code 0. Any failure is collected in
            // hubFailed and does not abort the remaining ids or the install.
            if (hubPull.Ok && hubPull.SpawnError == null) hubInstalled.Add(id);
            else hubFailed.Add(id);
        }

        // If any ruleset was installed, ask the daemon explicitly to reload its
        // rules instead of relying on it noticing the new files on its own.
        if (hubInstalled.Count > 0)
        {
            var reloadResult = await ForceDaemonRulesReloadAsync(dashboardPort);
            log += "\n\n$ force daemon rules reload\n" + reloadResult;
        }

        if (removeDesktopShortcut)
        {
            var lnkResult = RemoveWindowsDesktopShortcut();
            if (lnkResult.Ok) log += "\n\n$ remove desktop shortcut\n" + lnkResult.Message;
        }

        // Persist the user's "Start at logon" preference. Done after `ssg init`
        // so we don't write it on a flow that failed. We log the result instead of
        // throwing -- a failed write shouldn't make the whole install report as failed.
        if (startAtLogin != null && setAutostart is not null)
        {
            try
            {
                var (status, msg) = setAutostart(startAtLogin.Value);
                log += $"\n\n$ autostart {(startAtLogin.Value ? "enable" : "disable")}\n{status}: {msg}";
            }
            catch (Exception ex)
            {
                log += $"\n\n$ autostart {(startAtLogin.Value ? "enable" : "disable")}\nfailed: {ex.Message}";
            }
        }

        return new RunInstallResult(true, null, log.Trim(), equivalentCommand, hubInstalled, hubFailed);
    }

    // Removes %USERPROFILE%\Desktop\DalvaLin Desktop.lnk if present. Idempotent -- "not present"
    // is treated as success so a re-run after the user already deleted the link doesn't
    // spuriously fail the install.
    public static (bool Ok, string Message) RemoveWindowsDesktopShortcut()
    {
        // USERPROFILE is read first, and the known-folder lookup is only the fallback when the
        // variable is unset.
        var userProfile = Environment.GetEnvironmentVariable("USERPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var lnk = Path.Combine(userProfile, "Desktop", "DalvaLin Desktop.lnk");
        try
        {
            if (!File.Exists(lnk))
                return (true, $"not present: {lnk}");
            File.Delete(lnk);
            return (true, $"removed: {lnk}");
        }
        catch (Exception ex)
        {
            // Treat failures as non-fatal: the install itself succeeded, the shortcut just stays.
            return (true, $"failed to remove {lnk}: {ex.Message}");
        }
    }

    // Shells `ssg hub search [query] --json` and surfaces the ruleset index
    // array so the wizard can render a ruleset picker.
    public static async Task<HubRulesetsResult> ListHubRulesetsAsync(string query)
    {
        var ssg = ResolveSsgBinary();
        if (ssg == null)
            return new HubRulesetsResult(false, null, "ssg binary not found");

        var args = new List<string> { "hub", "search" };
        if (!string.IsNullOrWhiteSpace(query))
            args.Add(query.Trim());
        args.Add("--json");

        var cap = await RunSsgCaptureSplitAsync(ssg, args, null, "ssg hub search --json");
        if (cap.SpawnError != null)
            return new HubRulesetsResult(false, null, cap.SpawnError);
        if (cap.Code != 0)
        {
            var err = cap.Stderr.Trim();
            return new HubRulesetsResult(false, null, err.Length > 0 ? err : $"ssg hub search exited {cap.Code}");
        }

        try
        {
            var dtos = new List<HubRulesetDto>();
            using var doc = JsonDocument.Parse(cap.Stdout);
            // A non-array root is not an error. It yields an empty, successful list.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in doc.RootElement.EnumerateArray())
                {
                    // Entries without a string "id" are skipped rather than failing the whole
                    // search, so one malformed record doesn't hide the rest.
                    if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String)
                        continue;
                    var id = idEl.GetString() ?? "";
                    dtos.Add(new HubRulesetDto
                    {
                        Id = id,
                        Title = GetString(entry, "title") ?? id,
                        Author = GetString(entry, "author") ?? "unknown",
                        Technologies = GetStringArray(entry, "technologies"),
                        RuleCount = GetInt(entry, "rule_count"),
                        DownloadCount = GetInt(entry, "download_count"),
                    });
                }
            }
            return new HubRulesetsResult(true, dtos, null);
        }
        catch (Exception ex)
        {
            return new HubRulesetsResult(false, null, $"Failed to parse hub search JSON: {ex.Message}");
        }
    }

    // Probes which supported AI agents are reachable on the host.

    public static async Task<Dictionary<string, AdapterDetection>> DetectAgentsAsync()
    {
        var map = new Dictionary<string, AdapterDetection>();
        var ssg = ResolveSsgBinary();
        if (ssg == null) return map;

        var cap = await RunSsgCaptureAsync(ssg, new[] { "init", "--list" }, null, "ssg init --list");
        // A non-zero exit is not treated as failure here. Whatever lines were printed are still
        // parsed, and only a failed spawn yields an empty map.
        if (cap.SpawnError != null) return map;

        // Splitting on an optional \r handles both CRLF and LF output from the CLI.
        foreach (var line in Regex.Split(cap.Out, @"\r?\n"))
        {
            var m = LineMarkerRe.Match(line);
            if (!m.Success || m.Groups[1].Value.Length == 0) continue;
            var id = m.Groups[1].Value;
            // Only ids known to AgentMeta.All are kept. This drops headings and other prose lines
            // that the loose line regex would also match.
            if (!AgentMeta.All.Any(a => a.Id == id)) continue;
            // The bracketed marker is optional, so an empty group means the adapter is listed but
            // not detected. An "unhealthy" marker keeps detected true but clears healthy.
            var marker = m.Groups[2].Value.ToLowerInvariant();
            var detected = marker.Contains("detected");
            var healthy = detected && !marker.Contains("unhealthy");
            map[id] = new AdapterDetection(detected, healthy);
        }
        return map;
    }

    // Spins `ssg auth login --browser --no-browser` and reports success/failure.
    // The CLI emits an auth URL before blocking on the sign-in callback, so reading
    // stdout line-by-line lets us open the browser the instant that URL appears
    // rather than waiting for the process to finish. onAuthCompleted runs only
    // after the CLI exits successfully.
    private static void OpenAuthUrl(string url)
    {
        try
        {
            Log($"auth browser: opening {url}");
            if (BrowserOpener != null)
            {
                BrowserOpener(url);
                return;
            }
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log($"auth browser: failed to open browser — {e.Message} — URL: {url}");
        }
    }

    public static async Task<CliAuthResult> RunCliAuthAsync(IReadOnlyList<string> args, Action onAuthCompleted)
    {
        var ssg = ResolveSsgBinary();
        if (ssg == null) return new CliAuthResult(false, null, "ssg binary not found");

        // For a browser login, `--no-browser` stops the CLI from opening the browser
        // itself; the desktop opens the URL as soon as it shows up on stdout.
        var isLogin = args.Any(a => a == "--browser");
        IReadOnlyList<string> effectiveArgs;
        // The check looks for an exact "--browser" argument. A "--browser=..." form would not
        // count as a login and would get no URL opening.
        if (isLogin)
            effectiveArgs = args.Concat(new[] { "--no-browser" }).ToList();
        else
            effectiveArgs = args;

        // The label only names the log entry. For an empty args list it falls back to "ssg auth",
        // so indexing args[0] never throws.
        var authLogLabel = $"ssg {(args.Count > 0 ? args[0] : "auth")}";
        SplitCapture cap;
        if (isLogin)
        {
            cap = await RunSsgCaptureSplitAsync(ssg, effectiveArgs, null, authLogLabel,
                onUrl: OpenAuthUrl);
        }
        else
        {
            cap = await RunSsgCaptureSplitAsync(ssg, effectiveArgs, null, authLogLabel);
        }
        if (cap.SpawnError != null)
        {
            Log($"ssg auth spawn failed:\n{cap.SpawnError}");
            return new CliAuthResult(false, null, cap.SpawnError);
        }
        // Success is judged only by the exit code. The email scrape is cosmetic, and a zero exit
        // with no email-shaped text still counts as signed in, with a null account.
        if (cap.Code == 0)
        {
            var match = EmailRe.Match(cap.Stdout);
            onAuthCompleted();
            return new CliAuthResult(true, match.Success ? match.Value : null, null);
        }
        var tail = cap.Stderr.Trim();
        return new CliAuthResult(false, null, tail.Length > 0 ? tail : $"ssg exited {cap.Code}");
    }

    // POST /api/rules/force-reload on the daemon's loopback port. Best-effort;
    // returns a short status string for the install log. Non-blocking for the
    // overall install -- if the daemon is down or unreachable the failure is
    // only reported in the log.
    public static async Task<string> ForceDaemonRulesReloadAsync(int? dashboardPort)
    {
        // A null port means the daemon has no dashboard port yet, so no request is attempted. The
        // returned text ends up in the install log either way.
        if (dashboardPort is not { } port)
            return "skipped: daemon not yet up";
        try
        {
            var token = ReadToken();
            // A 3-second cap keeps a hung loopback daemon from stalling the end of the install.
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(3000) };
            using var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/api/rules/force-reload");
            req.Content = new StringContent("", Encoding.UTF8, "application/json");
            // The header is attached only when a token is present. Without one the request still
            // goes out, and the daemon's answer decides the logged status.
            if (!string.IsNullOrEmpty(token))
                req.Headers.TryAddWithoutValidation("X-DalvaLin-Token", token);
            using var resp = await client.SendAsync(req);
            return resp.IsSuccessStatusCode
                ? $"ok (HTTP {(int)resp.StatusCode})"
                : $"failed: HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            return "failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Wraps the split capture for callers that only need a pass/fail and a combined log. Ok is
    /// true only for a clean start with exit code 0.
    /// </summary>
    private static async Task<SsgCapture> RunSsgCaptureAsync(string ssg, IReadOnlyList<string> cliArgs, string? cwd, string label)
    {
        var cap = await RunSsgCaptureSplitAsync(ssg, cliArgs, cwd, label);
        if (cap.SpawnError != null) return new SsgCapture(false, null, "", cap.SpawnError);
        // Stdout and stderr are concatenated without a separator and trimmed. Callers of this
        // wrapper use the result only as display and log text, never as JSON.
        var combined = (cap.Stdout + cap.Stderr).Trim();
        return new SsgCapture(cap.Code == 0, cap.Code, combined, null);
    }

    /// <summary>
    /// Runs the CLI with redirected streams and returns exit code, stdout and stderr. A SpawnError
    /// is non-null only when the process never started, and Code is null in that case.
    /// </summary>
    private static async Task<SplitCapture> RunSsgCaptureSplitAsync(string ssg, IReadOnlyList<string> cliArgs, string? cwd, string label, Action<string>? onUrl = null)
    {
        // The hook replaces the whole spawn, including the missing-file and Process.Start checks
        // below. Only the first URL in the full stdout is matched, which mirrors the one-shot
        // urlFired behaviour of the live path.
        if (CaptureSplitHook != null)
        {
            var r = await CaptureSplitHook(ssg, cliArgs, cwd, label).ConfigureAwait(false);
            if (onUrl != null && r.Stdout?.Length > 0)
            {
                var m = AuthUrlRe.Match(r.Stdout);
                if (m.Success) onUrl(m.Value);
            }
            return r;
        }

        // The file is checked before spawning so that a vanished binary gets a specific, readable
        // reason instead of the generic Win32 start exception.
        if (!File.Exists(ssg))
        {
            var reason = $"{label} failed: executable does not exist at {ssg} — most often this means antivirus (Windows Defender / corporate AV) quarantined or removed the file after install.";
            Log($"spawn-error label={label} path={ssg} reason=missing");
            return new SplitCapture(null, "", "", reason);
        }

        var psi = new ProcessStartInfo
        {
            FileName = ssg,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // ArgumentList passes each entry as one argument with its own quoting, so a path or query
        // containing spaces reaches the CLI unsplit.
        foreach (var a in cliArgs) psi.ArgumentList.Add(a);
        if (!string.IsNullOrEmpty(cwd)) psi.WorkingDirectory = cwd;
        // Start from an empty environment so the CLI sees only the variables SsgEnv supplies, not
        // whatever the desktop process happened to inherit.
        psi.EnvironmentVariables.Clear();
        foreach (var kv in SsgEnv()) psi.EnvironmentVariables[kv.Key] = kv.Value;

        var proc = new Process { StartInfo = psi };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        var urlFired = false;

        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            stdout.AppendLine(e.Data);
            if (onUrl != null && !urlFired)
            {
                var urlMatch = AuthUrlRe.Match(e.Data);
                if (urlMatch.Success)
                {
                    urlFired = true;
                    onUrl(urlMatch.Value);
                }
            }
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) stderr.AppendLine(e.Data);
        };

        try
        {
            if (!proc.Start())
            {
                var reason = $"{label} failed: Process.Start returned false for {ssg}";
                Log(reason);
                return new SplitCapture(null, "", "", reason);
            }
        }
        catch (Exception ex)
        {
            var reason = $"{label} failed: {ex.Message} (path={ssg}, cwd={cwd ?? "<inherited>"})";
            Log($"spawn-error label={label}\n  path={ssg}\n  cwd={cwd ?? "<inherited>"}\n  message={ex.Message}");
            proc.Dispose();
            return new SplitCapture(null, "", "", reason);
        }

        // Only exit code 0 is read as success by the callers. A null code, never produced by this
        // method, is reserved for spawn failures.
        var code = 0;
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        // Closing stdin right away tells the CLI it is not attached to a terminal,
        // so it never blocks waiting for input that will not come.
        proc.StandardInput.Close();
        await proc.WaitForExitAsync();
        // WaitForExit() also waits for the redirected output to be fully delivered
        // to the event handlers after the process has exited.
        proc.WaitForExit();
        code = proc.ExitCode;
        proc.Dispose();

        return new SplitCapture(code, stdout.ToString(), stderr.ToString(), null);
    }

    private static string GetString(JsonElement obj, string name)
    {
        // A missing key and a non-string value both give null, so callers can fall back with ??.
        return obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
    }

    private static int GetInt(JsonElement obj, string name)
    {
        // A missing key, a non-number value or a value outside Int32 range (for example
        // 3000000000) all read as 0.
        return obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var v) ? v : 0;
    }

    /// <summary>
    /// Non-string items are dropped silently. A missing or non-array property gives an empty list,
    /// never null.
    /// </summary>
    private static List<string> GetStringArray(JsonElement obj, string name)
    {
        var arr = new List<string>();
        if (!obj.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.Array)
            return arr;
        foreach (var item in prop.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var s = item.GetString();
                if (s != null) arr.Add(s);
            }
        }
        return arr;
    }
}
