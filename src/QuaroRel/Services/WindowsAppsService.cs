/*
 * Lists packages from a source and marks framework, non-removable and system-signed ones as
 * protected. The list is cached sorted by name. Removal refuses protected packages and clears the
 * cache only after success, so the next read enumerates again.
 */
using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>Store and AppX packages, with Windows' own components marked protected and never removed.</summary>
public sealed class WindowsAppsService(IWindowsAppsSource source) : IWindowsAppsService
{
    private IReadOnlyList<WindowsPackage>? _cache;

    public async Task<IReadOnlyList<WindowsPackage>> GetPackagesAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        if (forceRefresh || _cache is null)
        {
            // SignatureKind is compared case-insensitively, so "system" and "SYSTEM" both protect
            // a package.
            _cache = await Task.Run(() => source.Enumerate()
                .Select(p => new WindowsPackage(p.FullName, p.Name, p.Publisher, p.Version,
                    p.IsFramework || p.IsNonRemovable || p.SignatureKind.Equals("System", StringComparison.OrdinalIgnoreCase)))
                .OrderBy(p => p.Name)
                .ToList(), cancellationToken);
        }

        return _cache;
    }

    public async Task<OperationResult> RemoveAsync(WindowsPackage package, CancellationToken cancellationToken = default)
    {
        // The guard relies on IsProtected as it was set when the list was built.
        if (package.IsProtected)
        {
            return new OperationResult(false, "Protected Windows components are never removed.");
        }

        var result = await source.RemoveAsync(package.FullName, cancellationToken);
        if (!result.Success)
        {
            return new OperationResult(false, $"{package.Name} was not removed: {result.Error}");
        }

        // Only a successful removal drops the cache; a failed one leaves the cached list
        // unchanged.
        _cache = null;
        return new OperationResult(true, $"{package.Name} was removed.");
    }
}
