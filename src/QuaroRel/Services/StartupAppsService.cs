/*
 * Lists startup registrations from a source and resolves each command's program with the
 * uninstall-command parser. It then checks whether that file exists. The sorted list is cached
 * until a refresh is forced or an enable/disable call succeeds.
 */
using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>Startup registrations with their target file checked, so entries that point nowhere show as broken.</summary>
public sealed class StartupAppsService(IStartupAppsSource source, IUninstallCommandProbe probe) : IStartupAppsService
{
    /// <summary>
    /// Null means the next read enumerates the source again.
    /// </summary>
    private IReadOnlyList<StartupEntry>? _cache;

    public async Task<IReadOnlyList<StartupEntry>> GetEntriesAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        if (forceRefresh || _cache is null)
        {
            // Enumeration and the file checks run off the calling thread, and entries are sorted
            // by name.
            _cache = await Task.Run(() => source.Enumerate().Select(Classify).OrderBy(e => e.Name).ToList(), cancellationToken);
        }

        return _cache;
    }

    public OperationResult SetEnabled(StartupEntry entry, bool enabled)
    {
        var result = source.SetEnabled(entry.Id, enabled);
        if (result.Success)
        {
            // Only a successful change drops the cache; a failed one leaves the cached list as it
            // was.
            _cache = null;
        }

        return result;
    }

    private StartupEntry Classify(StartupRegistration registration)
    {
        // A command the parser rejects has no target and counts as missing; for example, an empty
        // command gives target null and false.
        var target = UninstallCommandParser.TryParse(registration.Command, out var command) ? command.FileName : null;
        return new StartupEntry(registration.Id, registration.Name, registration.Command, registration.Location, registration.IsEnabled,
            target, target is not null && probe.FileExists(target));
    }
}
