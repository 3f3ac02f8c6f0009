/*
 * Turns raw uninstall registry entries into the program list the user sees. It drops hidden
 * components and child updates, sorts by display name and marks whether each program has a
 * runnable uninstaller. The list is built on a worker thread and kept in _cache until a caller
 * asks for a refresh, while IsRegistered reads the registry afresh on each call.
 */
using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>The programs that the uninstall registry lists for the user, read once and cached.</summary>
public sealed class InstalledAppsService(IUninstallRegistrySource source, IUninstallCommandProbe probe)
{
    /// <summary>
    /// Null until the first GetAppsAsync; replaced whole on refresh.
    /// </summary>
    private IReadOnlyList<InstalledApplication>? _cache;

    public async Task<IReadOnlyList<InstalledApplication>> GetAppsAsync(bool refresh = false, CancellationToken cancellationToken = default)
    {
        if (refresh || _cache is null)
        {
            // The token can stop the read only before it starts; once running, Read finishes.
            _cache = await Task.Run(Read, cancellationToken);
        }

        return _cache;
    }

    /// <summary>Read afresh, so an uninstall can be watched until its entry goes.</summary>
    public bool IsRegistered(string productKey) =>
        source.Enumerate().Any(e => e.ProductKey.Equals(productKey, StringComparison.OrdinalIgnoreCase));

    private List<InstalledApplication> Read() =>
    [
        .. from entry in source.Enumerate()
           let name = Text(entry, "DisplayName")
           // Updates, patches and components hidden by Windows are not programs of their own.
           where name is not null && Text(entry, "SystemComponent") != "1" && Text(entry, "ParentKeyName") is null
           let uninstall = Text(entry, "UninstallString")
           orderby name
           select new InstalledApplication
           {
               // MSI entries count as removable without a file check, since msiexec runs them;
               // other commands need their program file to exist after variable expansion.
               ProductKey = entry.ProductKey,
               DisplayName = name,
               Publisher = Text(entry, "Publisher") ?? "Publisher unavailable",
               DisplayVersion = Text(entry, "DisplayVersion"),
               InstallLocation = Text(entry, "InstallLocation"),
               UninstallString = uninstall,
               HiveName = entry.HiveName,
               KeyPath = entry.KeyPath,
               HasUninstaller = UninstallCommandParser.TryParse(uninstall, out var command)
                   && (command.IsMsi || probe.FileExists(command.FileName))
           }
    ];

    /// <summary>
    /// A stored value becomes text and is trimmed; blank text reads as null, so a SystemComponent
    /// DWORD of 1 compares as "1".
    /// </summary>
    private static string? Text(UninstallRegistryEntry entry, string name) =>
        entry.Values.TryGetValue(name, out var value) && value?.ToString()?.Trim() is { Length: > 0 } text ? text : null;
}
