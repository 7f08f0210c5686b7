// Stands in for the ssg engine and its sign-in service. A whole engine is not rebuilt: this program
// answers exactly what the desktop runs (--version, daemon, serve, init, hub, auth), computed from
// its arguments, the working folder, the home folder and the files there. The sign-in / licence
// service always refuses, and `serve` refuses because it cannot verify a licence.

using System.Diagnostics;
using System.Security.Cryptography;

namespace DalvaLin.Ssg.Stub;

/// <summary>Entry point: dispatches the verb and turns a CliException into stderr text and an exit code.</summary>
internal static class Program
{
    internal const string Version = "1.4.0";

    private const string UsageText =
        "usage: ssg --version\n" +
        "       ssg daemon\n" +
        "       ssg serve --port N\n" +
        "       ssg init --list\n" +
        "       ssg init --json --dry-run [flags]   |   ssg init --yes [flags]\n" +
        "         flags: --no-autostart --no-smart --no-rules --no-self-protection --client=ID --accept-terms\n" +
        "       ssg hub search [query] [--json]   |   ssg hub pull <id> --path=<dir>\n" +
        "       ssg auth login --browser [--no-browser]   |   ssg auth login --install-token <token> [--json]\n" +
        "       ssg auth activate --license <key> [--json]   |   ssg auth refresh";

    private static int Main(string[] args)
    {
        try
        {
            return Run(args);
        }
        catch (CliException ex)
        {
            Console.Error.WriteLine("ssg: " + ex.Message);
            return ex.ExitCode;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("ssg: " + ex.Message);
            return 1;
        }
    }

    private static int Run(string[] args)
    {
        var rest = args.Skip(1).ToArray();
        switch (args.FirstOrDefault())
        {
            case "--version" when rest.Length == 0:
                Console.WriteLine($"ssg {Version}");
                return 0;
            case "daemon" when rest.Length == 0:
                return Daemon();
            case "serve":
                return Serve(rest);
            case "init":
                return Init.Run(rest);
            case "hub" when rest.FirstOrDefault() == "search":
                return Hub.Search(rest.Skip(1));
            case "hub" when rest.FirstOrDefault() == "pull":
                return Hub.Pull(rest.Skip(1));
            case "auth":
                return Auth(rest);
            default:
                var what = args.Length == 0 ? "no command given" : $"unknown command: {string.Join(" ", args)}";
                throw new CliException(what + "\n" + UsageText);
        }
    }

    /// <summary>USERPROFILE when set and non-empty, else the user profile folder.</summary>
    internal static string Profile()
    {
        var profile = Environment.GetEnvironmentVariable("USERPROFILE");
        return string.IsNullOrEmpty(profile) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : profile!;
    }

    internal static string Home() => Path.Combine(Profile(), ".dalvalin");

    /// <summary>Holds the pidfile, socket marker and token until killed; refuses when a live daemon owns the pidfile.</summary>
    private static int Daemon()
    {
        var run = Path.Combine(Home(), "run");
        var pidPath = Path.Combine(run, "daemon.pid");
        var self = Process.GetCurrentProcess().Id;
        if (File.Exists(pidPath) && int.TryParse(File.ReadAllText(pidPath).Trim(), out var owner) && owner != self && IsAlive(owner))
        {
            Console.Error.WriteLine($"an owned daemon is already listening (PID={owner})");
            return 1;
        }

        Directory.CreateDirectory(run);
        File.WriteAllText(pidPath, self.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var sock = Path.Combine(run, "daemon.sock");
        File.WriteAllText(sock, "");
        File.WriteAllText(Path.Combine(run, "daemon.token"), RandomHex(16));
        Console.WriteLine($"ssg daemon {Version} listening on {sock} (PID={self})");
        Console.Out.Flush();
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static bool IsAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The licence gate: with no way to verify a licence it always refuses.</summary>
    private static int Serve(string[] argv)
    {
        var a = new Args(argv, "--port=");
        if (a.Positional.Count > 0 || !int.TryParse(a.Value("--port"), out var port) || port < 1 || port > 65535)
            throw new CliException("serve needs --port N with N in 1..65535");
        Console.Error.WriteLine("Pro license required: https://billing.product.example/start-checkout");
        return 1;
    }

    /// <summary>The sign-in and licence service: every verb refuses, and nothing is written.</summary>
    private static int Auth(string[] argv)
    {
        var verb = argv.FirstOrDefault();
        var rest = argv.Skip(1);
        if (verb == "login" && argv.Contains("--browser"))
        {
            var a = new Args(rest, "--browser", "--no-browser");
            if (a.Positional.Count > 0) throw new CliException("auth login --browser takes no arguments");
            var code = RandomHex(4).ToUpperInvariant().Insert(4, "-");
            Console.WriteLine($"Open https://accounts.product.example/device?code={code} to sign in");
            Console.Out.Flush();
            return Refuse("sign-in refused: the sign-in service cannot be reached from this stand-in, so no account was signed in");
        }
        if (verb == "login")
        {
            var a = new Args(rest, "--install-token=", "--json");
            if (a.Positional.Count > 0 || string.IsNullOrWhiteSpace(a.Value("--install-token")))
                throw new CliException("auth login needs --browser or --install-token <token>");
            return Refuse("install token refused: the licence service cannot verify tokens from this stand-in");
        }
        if (verb == "activate")
        {
            var a = new Args(rest, "--license=", "--json");
            if (a.Positional.Count > 0 || string.IsNullOrWhiteSpace(a.Value("--license")))
                throw new CliException("auth activate needs --license <key>");
            return Refuse("licence activation refused: the licence service cannot verify licence keys from this stand-in");
        }
        if (verb == "refresh" && argv.Length == 1)
            return Refuse("licence refresh refused: the licence service cannot be reached from this stand-in");
        throw new CliException($"unknown auth command: {string.Join(" ", argv)}");
    }

    private static int Refuse(string reason)
    {
        Console.Error.WriteLine(reason);
        return 1;
    }

    internal static string RandomHex(int bytes)
    {
        var buf = new byte[bytes];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buf);
        return string.Concat(buf.Select(b => b.ToString("x2")));
    }
}

/// <summary>A failure reported on stderr; exit code 2 means a usage error.</summary>
internal sealed class CliException(string message, int exitCode = 2) : Exception(message)
{
    public int ExitCode { get; } = exitCode;
}

/// <summary>
/// Minimal option parser. Allowed names are "--flag" or "--name=" (a value option, written
/// `--name=v` or `--name v`); any other "--" argument is a usage error.
/// </summary>
internal sealed class Args
{
    private readonly Dictionary<string, string> _opts = new();
    public List<string> Positional { get; } = new();

    public Args(IEnumerable<string> argv, params string[] allowed)
    {
        var queue = new Queue<string>(argv);
        while (queue.Count > 0)
        {
            var arg = queue.Dequeue();
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                Positional.Add(arg);
                continue;
            }
            var eq = arg.IndexOf('=');
            var name = eq < 0 ? arg : arg.Substring(0, eq);
            if (allowed.Contains(name + "="))
            {
                if (eq < 0 && queue.Count == 0) throw new CliException($"{name} needs a value");
                _opts[name] = eq < 0 ? queue.Dequeue() : arg.Substring(eq + 1);
            }
            else if (eq < 0 && allowed.Contains(name))
                _opts[name] = "";
            else
                throw new CliException($"unknown option: {arg}");
        }
    }

    public bool Has(string name) => _opts.ContainsKey(name);

    public string? Value(string name) => _opts.TryGetValue(name, out var v) ? v : null;
}
