using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>Waits for an uninstaller and the processes it hands over to, then reads the outcome.</summary>
public sealed class UninstallMonitorService(IRelatedProcessWaiter relatedProcesses) : IUninstallMonitorService
{
    public async Task<UninstallMonitorResult> MonitorAsync(
        IUninstallProcessHandle process,
        UninstallCommand command,
        Func<bool> isStillRegistered,
        CancellationToken cancellationToken)
    {
        try
        {
            await process.WaitForExitAsync(cancellationToken);
            await relatedProcesses.WaitAsync(process, command, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return new UninstallMonitorResult(UninstallOutcome.Cancelled, process.ExitCode, false);
        }

        var code = process.ExitCode;
        // 1602 (MSI) and 1223 (UAC) are the user's "cancel"; 3010 and 1641 are success with a restart.
        var outcome = !isStillRegistered() ? UninstallOutcome.Removed
            : code is 1602 or 1223 ? UninstallOutcome.Cancelled
            : UninstallOutcome.StillInstalled;
        return new UninstallMonitorResult(outcome, code, code is 3010 or 1641);
    }
}
