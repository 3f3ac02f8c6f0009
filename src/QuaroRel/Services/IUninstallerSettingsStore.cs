using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Where the uninstaller's remembered settings live.
/// </summary>
public interface IUninstallerSettingsStore
{
    /// <summary>
    /// The settings in memory; changes persist only after Save.
    /// </summary>
    UninstallerSettings Current { get; }

    /// <summary>
    /// Writes the current settings to the store.
    /// </summary>
    void Save();
}
