/*
 * Store access behind an interface: add-on licenses, associated add-on IDs, purchases by store ID,
 * and a license-change event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvaLin.Desktop.Store;

public interface IStoreContextAdapter
{
    Task<IReadOnlyList<AddOnLicenseInfo>> GetAddOnLicensesAsync();
    Task<IReadOnlyList<string>> GetAssociatedAddOnStoreIdsAsync();
    Task<StorePurchaseOutcome> RequestPurchaseAsync(string storeId);
    event Action? LicensesChanged;
}

public enum StorePurchaseOutcome
{
    Succeeded,
    AlreadyPurchased,
    NotPurchased,
    NetworkError,
    ServerError,
    Error,
}
