using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Platform adapter interface — returns one
/// <see cref="StartupRegistration"/> per enabled / disabled startup entry
/// the user can see.
/// </summary>
public interface IStartupAppsSource
{
    /// <summary>
    /// One registration per visible startup entry, including disabled ones.
    /// </summary>
    IReadOnlyList<StartupRegistration> Enumerate();

    /// <summary>
    /// Toggle the enabled/disabled state for a registration, so startup
    /// entries are disabled in place rather than deleted and can be restored
    /// later.
    /// </summary>
    OperationResult SetEnabled(string id, bool enabled);
}
