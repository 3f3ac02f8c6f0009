using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Platform adapter interface — returns the raw package set plus the
/// live removal call. The application service handles classification,
/// caching, and UI integration.
/// </summary>
public interface IWindowsAppsSource
{
    /// <summary>
    /// Enumerate every installed MSIX package — adapter-level snapshot.
    /// </summary>
    IReadOnlyList<WindowsPackageSnapshot> Enumerate();

    /// <summary>
    /// Remove an MSIX package by full name.
    /// </summary>
    Task<WindowsPackageRemovalResult> RemoveAsync(string packageFullName, CancellationToken cancellationToken = default);
}
