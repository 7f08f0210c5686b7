using Microsoft.Win32;

namespace DalvaLin.Desktop.Integration;

/// <summary>
/// Seam over the per-user registry hive. Defaults to
/// <see cref="Registry.CurrentUser"/>; <c>internal</c> so only this assembly
/// can swap the delegate.
/// </summary>
internal static class RegistryHive
{
    /// <summary>
    /// Tests can swap this to point at another hive; every registry call above goes through it.
    /// </summary>
    internal static Func<RegistryKey> CurrentUser = () => Registry.CurrentUser;
}
