using System.Runtime.InteropServices;
using System.Text;

namespace DalvaLin.Desktop.Core;

/// <summary>
/// Whether this process runs with MSIX package identity (a Store / packaged install).
/// </summary>
public static class AppPackage
{
    private const int ErrorInsufficientBuffer = 122;
    private const int AppModelErrorNoPackage = 15700;

    private static readonly Lazy<bool> Packaged = new(Detect);

    /// <summary>
    /// True only when GetCurrentPackageFullName reports a package; false when it reports none or
    /// the API is missing (older Windows, Mono). Computed once.
    /// </summary>
    public static bool IsPackaged => Packaged.Value;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    private static bool Detect()
    {
        try
        {
            var length = 0;
            // With a zero-length buffer a packaged process gets ERROR_INSUFFICIENT_BUFFER.
            var rc = GetCurrentPackageFullName(ref length, null);
            if (rc == ErrorInsufficientBuffer) return true;
            if (rc != AppModelErrorNoPackage)
                Logging.Log($"GetCurrentPackageFullName returned {rc} — treating as unpackaged");
            return false;
        }
        catch (Exception ex)
        {
            // DllNotFoundException / EntryPointNotFoundException where the API does not exist.
            Logging.Log($"package identity unavailable ({ex.GetType().Name}) — treating as unpackaged");
            return false;
        }
    }
}
