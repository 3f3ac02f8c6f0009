/*
 * One async call takes a process handle, its command and a Func<bool> registration check,
 * returning a monitor result.
 */
using QuaroRel.Models;

namespace QuaroRel.Services;

public interface IUninstallMonitorService
{
    Task<UninstallMonitorResult> MonitorAsync(
        IUninstallProcessHandle process,
        UninstallCommand command,
        Func<bool> isStillRegistered,
        CancellationToken cancellationToken);
}
