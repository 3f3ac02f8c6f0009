using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Application service over startup registrations, adding caching and classification on top of the
/// source.
/// </summary>
public interface IStartupAppsService
{
    /// <summary>
    /// Enumerate every startup registration, tag each with disk-derived
    /// metadata, then run the classifier. Cached unless
    /// <paramref name="forceRefresh"/> is set.
    /// </summary>
    Task<IReadOnlyList<StartupEntry>> GetEntriesAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Set the user-facing enabled state of a startup entry.
    /// </summary>
    OperationResult SetEnabled(StartupEntry entry, bool enabled);
}
