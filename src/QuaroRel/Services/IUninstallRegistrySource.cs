using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// The probe port the installed-program discovery reads through.
/// </summary>
public interface IUninstallRegistrySource
{
    /// <summary>
    /// Enumerate the registry's uninstall entries.
    /// </summary>
    IReadOnlyList<UninstallRegistryEntry> Enumerate();
}
