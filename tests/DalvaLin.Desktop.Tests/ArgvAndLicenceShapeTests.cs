/*
 * Table-driven checks of three pure functions: how ArgvRouter.Classify maps one argument to zero
 * or one ArgIntent, how DesktopApp.LooksLikeLicenseJwt judges a token's shape, and which tokens
 * LicenseJwtDecoder.HasValidEntitlement refuses. No state is shared between rows.
 */
using System.Text;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Tests;

public class ArgvAndLicenceShapeTests
{
    /// <summary>
    /// Scheme and host match in any case and the argument is trimmed. Only the activate host gives
    /// ActivateLicense: the first license value wins and is URL-decoded, then trimmed. An activate
    /// URL without a usable license falls back to RaiseDashboard. Paths and file URLs are routed
    /// only when they end in .rules in any case, and a bare relative name is dropped.
    /// </summary>
    [Theory]
    [InlineData("dalvalin://activate?ref=1&license=%20tok.en%20&license=other", ArgIntentKind.ActivateLicense, null, "tok.en")]
    [InlineData("  DALVALIN://Activate?License=x  ", ArgIntentKind.ActivateLicense, null, "x")]
    [InlineData("dalvalin://open?license=x", ArgIntentKind.RaiseDashboard, null, null)]
    [InlineData("dalvalin://activate", ArgIntentKind.RaiseDashboard, null, null)]
    [InlineData("dalvalin://activate?license=%20%20", ArgIntentKind.RaiseDashboard, null, null)]
    [InlineData("file:///tmp/my%20team.rules", ArgIntentKind.OpenFile, "/tmp/my team.rules", null)]
    [InlineData(" /home/u/team.rules ", ArgIntentKind.OpenFile, "/home/u/team.rules", null)]
    [InlineData(@"C:\x\team.RULES", ArgIntentKind.OpenFile, @"C:\x\team.RULES", null)]
    [InlineData(@"\\srv\share\team.rules", ArgIntentKind.OpenFile, @"\\srv\share\team.rules", null)]
    [InlineData("team.rules", null, null, null)]
    [InlineData("/home/u/notes.txt", null, null, null)]
    [InlineData("file:///tmp/notes.txt", null, null, null)]
    [InlineData("   ", null, null, null)]
    public void ArgvRouterClassifiesEachShape(string arg, ArgIntentKind? kind, string? path, string? payload)
    {
        var intents = ArgvRouter.Classify(new[] { arg });
        // A null kind means the argument is ignored, so Classify must return nothing rather than a
        // RaiseDashboard intent.
        if (kind is null) { Assert.Empty(intents); return; }
        var intent = Assert.Single(intents);
        // The comparison is by value, so a kind's unused fields must come back null.
        Assert.Equal(new ArgIntent(kind.Value, path, payload), intent);
    }

    /// <summary>
    /// A match needs exactly three non-empty base64url segments; padding, '+', '/', spaces and two
    /// or four segments all fail.
    /// </summary>
    [Theory]
    [InlineData("aa.bb.cc", true)]
    [InlineData("eyJ-_0.Zz9.a-b_", true)]
    [InlineData("aa.bb.cc=", false)]
    [InlineData("aa..cc", false)]
    [InlineData("aa.bb", false)]
    [InlineData("aa.bb.cc.dd", false)]
    [InlineData("aa.b+b.cc", false)]
    [InlineData("aa.b/b.cc", false)]
    [InlineData("aa.b b.cc", false)]
    [InlineData(" ", false)]
    public void LicenceJwtShapeNeedsThreeBase64UrlSegments(string input, bool expected) =>
        Assert.Equal(expected, DesktopApp.LooksLikeLicenseJwt(input));

    /// <summary>
    /// Encodes text as unpadded base64url, e.g. "{}" gives "e30=" and then "e30".
    /// </summary>
    static string Seg(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// An alg-none header and a dummy signature wrap every payload, so only the payload varies, and
    /// every row must be refused.
    /// </summary>
    [Theory]
    [InlineData("{\"entitlement\":\"pro\",\"exp\":1000}")]
    [InlineData("{\"entitlement\":\"enterprise\",\"exp\":1700000000}")]
    [InlineData("{\"entitlement\":\"free\",\"exp\":4102444800}")]
    [InlineData("{\"entitlement\":\"pro\"}")]
    [InlineData("{\"exp\":1000}")]
    [InlineData("not json at all")]
    [InlineData("[\"pro\",4102444800]")]
    public void EntitlementRefusesExpiredOtherTierAndMalformedPayloads(string payload) =>
        Assert.False(LicenseJwtDecoder.HasValidEntitlement(Seg("{\"alg\":\"none\"}") + "." + Seg(payload) + ".sig"));

    /// <summary>
    /// These cover a payload that is not base64url or not JSON, an empty payload, a wrong segment
    /// count and blank input.
    /// </summary>
    [Theory]
    [InlineData("hdr.@@@@.sig")]
    [InlineData("hdr.abcde.sig")]
    [InlineData("hdr..sig")]
    [InlineData("hdr.eyJlbnRpdGxlbWVudCI6InBybyIsImV4cCI6MTAwMH0")]
    [InlineData("a.eyJlbnRpdGxlbWVudCI6InBybyIsImV4cCI6MTAwMH0.b.c")]
    [InlineData("")]
    [InlineData(" \n ")]
    public void EntitlementRefusesBrokenTokens(string token) =>
        Assert.False(LicenseJwtDecoder.HasValidEntitlement(token));
}
