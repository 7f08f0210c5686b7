using System.Text;
using System.Text.Json;

namespace DalvaLin.Desktop.Core;

/// <summary>
/// The licence check on <c>license.jwt</c>. It is "token-textually-valid" only: the signature is
/// not verified, but the payload must carry a paid entitlement that has not expired.
/// </summary>
public static class LicenseJwtDecoder
{
    private static readonly string[] PaidEntitlements = { "pro", "enterprise" };

    /// <summary>
    /// True only for three dot-separated base64url segments whose payload is a JSON object with
    /// <c>entitlement</c> "pro" or "enterprise" and a numeric <c>exp</c> (Unix seconds) in the
    /// future. Anything else, malformed input included, is false; never throws.
    /// </summary>
    public static bool HasValidEntitlement(string jwt)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(jwt)) return false;
            var segments = jwt.Trim().Split('.');
            if (segments.Length != 3) return false;

            var payload = DecodeBase64Url(segments[1]);
            if (payload is null) return false;

            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;

            if (!root.TryGetProperty("entitlement", out var ent) || ent.ValueKind != JsonValueKind.String) return false;
            if (Array.IndexOf(PaidEntitlements, ent.GetString()) < 0) return false;

            if (!root.TryGetProperty("exp", out var exp) || exp.ValueKind != JsonValueKind.Number) return false;
            if (!exp.TryGetDouble(out var expSeconds)) return false;
            return expSeconds > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Base64url (RFC 4648 §5) to UTF-8 text, restoring the stripped padding; null when invalid.
    /// </summary>
    private static string? DecodeBase64Url(string segment)
    {
        if (segment.Length == 0 || segment.Length % 4 == 1) return null;
        var b64 = segment.Replace('-', '+').Replace('_', '/');
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
        catch (FormatException) { return null; }
    }
}
