using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Port that lets the monitor wait for processes an uninstaller hands work to before judging the
/// outcome.
/// </summary>
public interface IRelatedProcessWaiter
{
    /// <summary>
    /// Wait for installer work that chains into other processes before
    /// <see cref="IUninstallMonitorService"/> decides success or failure.
    /// </summary>
    Task WaitAsync(
        IUninstallProcessHandle process,
        UninstallCommand command,
        CancellationToken cancellationToken);
}
