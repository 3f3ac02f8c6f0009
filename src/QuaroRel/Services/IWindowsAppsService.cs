using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Application service interface.
/// <para>
/// Enumerates installed Microsoft Store / MSIX packages via
/// <see cref="IWindowsAppsSource"/>, caches the resulting list, and routes
/// removal requests through the source's platform adapter.
/// </para>
/// </summary>
public interface IWindowsAppsService
{
    /// <summary>Cached list of packages. <paramref name="forceRefresh"/> clears the cache.</summary>
    Task<IReadOnlyList<WindowsPackage>> GetPackagesAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);

    /// <summary>Remove <paramref name="package"/>.</summary>
    Task<OperationResult> RemoveAsync(WindowsPackage package, CancellationToken cancellationToken = default);
}
