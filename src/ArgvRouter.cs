using System;
using System.Collections.Generic;

namespace DalvaLin.Desktop;

// What a CLI argument means to the running shell.
public readonly record struct ArgIntent(ArgIntentKind Kind, string? Path, string? Payload = null);

// Single-responsibility argv classifier: dalvalin:// deep links and .rules files.
public static class ArgvRouter
{
    public static IReadOnlyList<ArgIntent> Classify(string[] args)
    {
        var intents = new List<ArgIntent>();
        if (args is null) return intents;

        foreach (var raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var arg = raw.Trim();

            // dalvalin://activate?license=... carries a license; any other deep link raises the dashboard.
            if (arg.StartsWith("dalvalin://", StringComparison.OrdinalIgnoreCase))
            {
                // An activate link whose license value is missing or empty still produces an
                // intent, RaiseDashboard, rather than being dropped.
                var license = TryParseActivateLicense(arg);
                intents.Add(license is not null
                    ? new ArgIntent(ArgIntentKind.ActivateLicense, null, license)
                    : new ArgIntent(ArgIntentKind.RaiseDashboard, null));
                continue;
            }

            // .rules files arrive either as file:// URLs or as plain paths.
            string? path = null;
            if (arg.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    path = new Uri(arg).LocalPath;
                }
                catch
                {
                    continue;
                }
            }
            else if (arg.EndsWith(".rules", StringComparison.OrdinalIgnoreCase) && LooksLikePath(arg))
            {
                path = arg;
            }

            if (path is not null && path.EndsWith(".rules", StringComparison.OrdinalIgnoreCase))
                intents.Add(new ArgIntent(ArgIntentKind.OpenFile, path));
        }

        return intents;
    }

    // Returns the trimmed "license" query value of a dalvalin://activate link, or null.
    internal static string? TryParseActivateLicense(string arg)
    {
        Uri uri;
        try
        {
            uri = new Uri(arg);
        }
        catch
        {
            return null;
        }

        if (!string.Equals(uri.Host, "activate", StringComparison.OrdinalIgnoreCase))
            return null;

        var query = uri.Query;
        if (string.IsNullOrEmpty(query))
            return null;
        if (query[0] == '?')
            query = query.Substring(1);

        foreach (var pair in query.Split('&'))
        {
            var eq = pair.IndexOf('=');
            // Requiring eq > 0 skips pairs with no '=' or an empty key, and only the first license
            // pair is used.
            if (eq > 0 && string.Equals(pair.Substring(0, eq), "license", StringComparison.OrdinalIgnoreCase))
            {
                var value = Uri.UnescapeDataString(pair.Substring(eq + 1)).Trim();
                return string.IsNullOrEmpty(value) ? null : value;
            }
        }

        return null;
    }

    // Drive-letter, UNC or slashed paths.
    internal static bool LooksLikePath(string arg)
    {
        // C:\x.rules matches this check, but a bare x.rules fails all three checks and is not
        // opened.
        if (arg.Length >= 2 && char.IsLetter(arg[0]) && arg[1] == ':')
            return true;
        if (arg.StartsWith("\\\\", StringComparison.Ordinal))
            return true;
        return arg.Contains('\\') || arg.Contains('/');
    }
}
