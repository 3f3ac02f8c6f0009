using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Port that starts the uninstaller process for a command.
/// </summary>
public interface IUninstallProcessLauncher
{
    /// <summary>
    /// Launch the uninstaller process for <paramref name="command"/>.
    /// </summary>
    UninstallProcessLaunchResult Launch(UninstallCommand command);
}
