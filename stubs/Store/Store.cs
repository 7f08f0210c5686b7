// Stand-in for the Microsoft Store (an app store), which answers unpaid here: no add-on licence is
// active and a purchase ends NotPurchased. Only a test's own call (the ...ForTest members) may grant
// an add-on or list an associated product.
using System.Collections.ObjectModel;

namespace Windows.Services.Store
{
    /// <summary>Handler shape of the Store's typed events (sender, args).</summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>The Store context of this app; one shared instance.</summary>
    public sealed class StoreContext
    {
        static readonly StoreContext Default = new();

        readonly object _lock = new();
        /// <summary>Add-on licences granted by tests, keyed by the add-on's StoreId.</summary>
        readonly Dictionary<string, StoreLicense> _addOnLicenses = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Durable add-ons associated with the app by tests, keyed by StoreId.</summary>
        readonly Dictionary<string, StoreProduct> _products = new(StringComparer.OrdinalIgnoreCase);

        StoreContext()
        {
        }

        public static StoreContext GetDefault() => Default;

        public event TypedEventHandler<StoreContext, object>? OfflineLicensesChanged;

        public Task<StoreAppLicense> GetAppLicenseAsync()
        {
            lock (_lock)
                return Task.FromResult(new StoreAppLicense(new Dictionary<string, StoreLicense>(_addOnLicenses)));
        }

        /// <summary>Only the "Durable" kind has products (those a test associated).</summary>
        public Task<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds)
        {
            var found = new Dictionary<string, StoreProduct>();
            if (productKinds.Contains("Durable", StringComparer.OrdinalIgnoreCase))
                lock (_lock)
                    foreach (KeyValuePair<string, StoreProduct> p in _products)
                        found[p.Key] = p.Value;
            return Task.FromResult(new StoreProductQueryResult(found));
        }

        /// <summary>AlreadyPurchased when a test granted the add-on, otherwise NotPurchased.</summary>
        public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            bool owned;
            lock (_lock) owned = _addOnLicenses.ContainsKey(ProductPart(storeId));
            return Task.FromResult(new StorePurchaseResult(owned ? StorePurchaseStatus.AlreadyPurchased : StorePurchaseStatus.NotPurchased));
        }

        /// <summary>Test only: an owned, active add-on licence; raises OfflineLicensesChanged.</summary>
        public void GrantAddOnForTest(string skuStoreId)
        {
            lock (_lock) _addOnLicenses[ProductPart(skuStoreId)] = new StoreLicense(skuStoreId, isActive: true);
            OfflineLicensesChanged?.Invoke(this, new object());
        }

        /// <summary>Test only: lists a durable add-on as associated with the app.</summary>
        public void AddAssociatedProductForTest(string storeId)
        {
            lock (_lock) _products[storeId] = new StoreProduct(storeId);
        }

        /// <summary>Test only: forgets granted add-ons and associated products.</summary>
        public void ResetForTest()
        {
            lock (_lock)
            {
                _addOnLicenses.Clear();
                _products.Clear();
            }
        }

        /// <summary>A SKU id is "productId/skuId"; licences are keyed by the product part.</summary>
        static string ProductPart(string storeId)
        {
            int slash = storeId.IndexOf('/');
            return slash < 0 ? storeId : storeId.Substring(0, slash);
        }
    }

    public sealed class StoreAppLicense
    {
        internal StoreAppLicense(IDictionary<string, StoreLicense> addOnLicenses)
        {
            AddOnLicenses = new ReadOnlyDictionary<string, StoreLicense>(addOnLicenses);
        }

        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; }
    }

    public sealed class StoreLicense
    {
        internal StoreLicense(string skuStoreId, bool isActive)
        {
            SkuStoreId = skuStoreId;
            IsActive = isActive;
        }

        public string SkuStoreId { get; }
        public bool IsActive { get; }
    }

    public sealed class StoreProductQueryResult
    {
        internal StoreProductQueryResult(IDictionary<string, StoreProduct> products)
        {
            Products = new ReadOnlyDictionary<string, StoreProduct>(products);
        }

        public IReadOnlyDictionary<string, StoreProduct> Products { get; }
        /// <summary>Always null: the stand-in Store is always reachable.</summary>
        public Exception? ExtendedError => null;
    }

    public sealed class StoreProduct
    {
        internal StoreProduct(string storeId)
        {
            StoreId = storeId;
        }

        public string StoreId { get; }
    }

    public sealed class StorePurchaseResult
    {
        internal StorePurchaseResult(StorePurchaseStatus status)
        {
            Status = status;
        }

        public StorePurchaseStatus Status { get; }
    }

    public enum StorePurchaseStatus
    {
        Succeeded,
        AlreadyPurchased,
        NotPurchased,
        NetworkError,
        ServerError,
    }
}

namespace WinRT.Interop
{
    public static class InitializeWithWindow
    {
        /// <summary>Parents the Store's dialogs to a window; a no-op without the Windows shell.</summary>
        public static void Initialize(object target, IntPtr hwnd)
        {
        }
    }
}
