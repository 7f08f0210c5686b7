/*
 * Wraps the Windows Store context behind IStoreContextAdapter: it reads add-on licenses, lists the
 * app's associated durable add-on ids, and runs a purchase, converting Store results into the
 * adapter's own types. One StoreContext is created on first use and kept, and its offline-license
 * event is forwarded as LicensesChanged. A purchase needs an owner window handle from the supplied
 * provider, which is read only when the purchase starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Windows.Services.Store;

namespace DalvaLin.Desktop.Store
{
    [ExcludeFromCodeCoverage]
    public sealed class StoreContextAdapter : IStoreContextAdapter
    {
        /// <summary>
        /// Called at purchase time rather than at construction, so the handle reflects the window
        /// that exists when the purchase begins.
        /// </summary>
        private readonly Func<IntPtr> _hwndProvider;
        private StoreContext? _context;

        public StoreContextAdapter(Func<IntPtr> hwndProvider)
        {
            _hwndProvider = hwndProvider;
        }

        public event Action? LicensesChanged;

        /// <summary>
        /// Creates the context on the first call and reuses it afterwards, so the license handler
        /// is attached once per adapter. If attaching fails the context is still kept, and in that
        /// case LicensesChanged is never raised.
        /// </summary>
        private StoreContext Context()
        {
            if (_context is null)
            {
                var c = StoreContext.GetDefault();
                try
                {
                    c.OfflineLicensesChanged += (_, _) =>
                    {
                        // Subscriber exceptions are caught here so they do not propagate back into
                        // the Store's event callback.
                        try { LicensesChanged?.Invoke(); }
                        catch (Exception ex) { Core.Logging.Log($"store: OfflineLicensesChanged forward threw (ignored): {ex}"); }
                    };
                }
                catch (Exception ex)
                {
                    Core.Logging.Log($"store: OfflineLicensesChanged subscribe failed (continuing): {ex}");
                }
                _context = c;
            }
            return _context;
        }

        public async Task<IReadOnlyList<AddOnLicenseInfo>> GetAddOnLicensesAsync()
        {
            StoreAppLicense appLicense = await Context().GetAppLicenseAsync();
            var result = new List<AddOnLicenseInfo>();
            // A missing SKU store id becomes an empty string, which MatchesStoreId treats as no
            // match.
            foreach (StoreLicense lic in appLicense.AddOnLicenses.Values)
                result.Add(new AddOnLicenseInfo(lic.SkuStoreId ?? "", lic.IsActive));
            return result;
        }

        public async Task<IReadOnlyList<string>> GetAssociatedAddOnStoreIdsAsync()
        {
            StoreProductQueryResult result = await Context().GetAssociatedStoreProductsAsync(new[] { "Durable" });
            // A query error is thrown instead of returning a partial list, so callers see failure
            // only as an exception.
            if (result.ExtendedError != null) throw result.ExtendedError;
            var ids = new List<string>();
            foreach (StoreProduct p in result.Products.Values) ids.Add(p.StoreId);
            return ids;
        }

        public async Task<StorePurchaseOutcome> RequestPurchaseAsync(string storeId)
        {
            try
            {
                StoreContext ctx = Context();
                IntPtr hwnd = _hwndProvider();
                // With no window handle there is nothing to own the Store purchase dialog, so the
                // call stops here and reports Error.
                if (hwnd == IntPtr.Zero)
                {
                    Core.Logging.Log("store: purchase aborted — no owner window (hwnd=0)");
                    return StorePurchaseOutcome.Error;
                }
                // Binds the context to the owner window before the request so the Store purchase
                // UI is parented to it.
                WinRT.Interop.InitializeWithWindow.Initialize(ctx, hwnd);
                StorePurchaseResult result = await ctx.RequestPurchaseAsync(storeId);
                return Map(result.Status);
            }
            catch (Exception ex)
            {
                Core.Logging.Log($"store: RequestPurchaseAsync threw: {ex}");
                return StorePurchaseOutcome.Error;
            }
        }

        /// <summary>
        /// Any status not listed here maps to Error.
        /// </summary>
        private static StorePurchaseOutcome Map(StorePurchaseStatus status) => status switch
        {
            StorePurchaseStatus.Succeeded => StorePurchaseOutcome.Succeeded,
            StorePurchaseStatus.AlreadyPurchased => StorePurchaseOutcome.AlreadyPurchased,
            StorePurchaseStatus.NotPurchased => StorePurchaseOutcome.NotPurchased,
            StorePurchaseStatus.NetworkError => StorePurchaseOutcome.NetworkError,
            StorePurchaseStatus.ServerError => StorePurchaseOutcome.ServerError,
            _ => StorePurchaseOutcome.Error,
        };
    }
}
