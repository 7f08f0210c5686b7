/*
 * Tests StoreEntitlementService against the shared default StoreContext, which is reset before and
 * after each test. Each service is built with a store-lane flag, an owner window handle, a
 * dispatcher that runs actions inline, and a sink for user notices. Tests grant add-ons or
 * associated products through test hooks, then check entitlement, purchasability, the surface
 * flag, the .mas_pro sidecar, notices and StoreStateChanged counts. The theory covers
 * TryParseMasMessage's rules for accepting a message.
 */
using DalvaLin.Desktop.Store;
using Windows.Services.Store;

namespace DalvaLin.Desktop.Tests;

public class StoreEntitlementTests : IDisposable
{
    /// <summary>
    /// User notices raised by the service, in order.
    /// </summary>
    readonly List<string> _notices = new();

    /// <summary>
    /// The default context is shared across tests, so grants from one test must not reach the next.
    /// </summary>
    public StoreEntitlementTests() => StoreContext.GetDefault().ResetForTest();

    public void Dispose() => StoreContext.GetDefault().ResetForTest();

    /// <summary>
    /// The dispatcher runs each action at once on the calling thread, so state changes are visible
    /// to the next assert; hwnd 0 gives the adapter IntPtr.Zero.
    /// </summary>
    StoreEntitlementService Service(bool storeLane = true, int hwnd = 1) =>
        new(storeLane, new StoreContextAdapter(() => new IntPtr(hwnd)), a => a(), _notices.Add);

    /// <summary>
    /// The sidecar file in the home folder; a granted entitlement writes "1" to it.
    /// </summary>
    static string Sidecar(TestHome home) => Path.Combine(home.Home, ".mas_pro");

    [Fact]
    public async Task UnpaidStoreLeavesProOffAndAPurchaseChangesNothing()
    {
        using var home = new TestHome();
        var svc = Service();
        await svc.RefreshEntitlementsAsync();
        await svc.EnsureAvailabilityAsync();
        await svc.PurchaseProAsync();
        Assert.False(svc.IsProEntitled);
        Assert.False(svc.IsSurfaceActive);
        Assert.False(File.Exists(Sidecar(home)));
        Assert.Empty(_notices);
    }

    [Fact]
    public async Task PurchaseWithoutAnOwnerWindowFailsAndTellsTheUser()
    {
        using var home = new TestHome();
        var svc = Service(hwnd: 0);
        // The add-on is granted, but with no owner window the purchase still fails and raises
        // exactly one notice.
        StoreContext.GetDefault().GrantAddOnForTest(svc.EffectiveStoreId + "/0010");
        await svc.PurchaseProAsync();
        Assert.False(svc.IsProEntitled);
        Assert.Contains("purchase could not be completed", Assert.Single(_notices));
        home.WaitForLog("no owner window (hwnd=0)", 2_000);
    }

    [Fact]
    public void GrantedAddOnEntitlesByPrefixThroughTheLicenceChangeEvent()
    {
        using var home = new TestHome();
        var svc = Service();
        int changes = 0;
        svc.StoreStateChanged += () => changes++;
        svc.Start();
        // An add-on under a different store id neither entitles nor raises the event; only ids
        // starting with EffectiveStoreId count.
        StoreContext.GetDefault().GrantAddOnForTest("9OTHER/0010");
        Assert.False(svc.IsProEntitled);
        Assert.Equal(0, changes);

        // Start precedes the grants and no refresh is called, so this change arrives through the
        // licence-changed notification: one event and a sidecar of "1".
        StoreContext.GetDefault().GrantAddOnForTest(svc.EffectiveStoreId + "/0010");
        Assert.True(svc.IsProEntitled);
        Assert.Equal(1, changes);
        Assert.Equal("1", File.ReadAllText(Sidecar(home)));
    }

    [Fact]
    public async Task AssociatedProductMakesProPurchasable()
    {
        using var home = new TestHome();
        var svc = Service();
        int changes = 0;
        svc.StoreStateChanged += () => changes++;
        // An associated product makes Pro purchasable and the surface active without entitling,
        // raising the event once.
        StoreContext.GetDefault().AddAssociatedProductForTest(svc.EffectiveStoreId);
        await svc.EnsureAvailabilityAsync();
        Assert.True(svc.IsProPurchasable);
        Assert.True(svc.IsSurfaceActive);
        Assert.False(svc.IsProEntitled);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task StoreLaneOffIsInert()
    {
        using var home = new TestHome();
        // With the store lane off, even a granted add-on and an associated product leave the
        // surface inactive, write no sidecar and raise no notice.
        var svc = Service(storeLane: false, hwnd: 0);
        StoreContext.GetDefault().GrantAddOnForTest(svc.EffectiveStoreId + "/0010");
        StoreContext.GetDefault().AddAssociatedProductForTest(svc.EffectiveStoreId);
        svc.Start();
        await svc.RefreshEntitlementsAsync();
        await svc.EnsureAvailabilityAsync();
        await svc.PurchaseProAsync();
        Assert.False(svc.IsSurfaceActive);
        Assert.False(File.Exists(Sidecar(home)));
        Assert.Empty(_notices);
    }

    /// <summary>
    /// Only a JSON object with channel "mas" and a body object whose method is a non-empty string
    /// parses; every other case returns false with method "".
    /// </summary>
    [Theory]
    [InlineData("""{"channel":"mas","body":{"method":"purchase"}}""", "purchase")]
    [InlineData("""{"channel":"mas","body":{"method":""}}""", null)]
    [InlineData("""{"channel":"mas","body":{"method":7}}""", null)]
    [InlineData("""{"channel":"mas","body":"purchase"}""", null)]
    [InlineData("""{"channel":"other","body":{"method":"purchase"}}""", null)]
    [InlineData("""{"body":{"method":"purchase"}}""", null)]
    [InlineData("""["mas"]""", null)]
    [InlineData("{not json", null)]
    [InlineData("", null)]
    public void MasMessageNeedsChannelMasAndANonEmptyMethod(string json, string? expected)
    {
        Assert.Equal(expected is not null, StoreEntitlementService.TryParseMasMessage(json, out var method));
        Assert.Equal(expected ?? "", method);
    }
}
