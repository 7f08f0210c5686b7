namespace DalvaLin.Desktop.Store;

/// <summary>
/// One add-on licence.
/// </summary>
/// <param name="SkuStoreId">The StoreId of the licensed SKU.</param>
/// <param name="IsActive">Whether the licence is currently valid.</param>
public sealed record AddOnLicenseInfo(string SkuStoreId, bool IsActive);
