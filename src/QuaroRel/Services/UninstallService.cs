/*
 * Drives one uninstall through fixed stages: parse the registry command, optionally create a
 * restore point, launch, then monitor. An UninstallSession is reported at each stage, and the last
 * one is returned. Each stage is a copy of the session made with a with-expression. The local
 * Report helper both publishes that copy and makes it the current session. History gets an entry
 * once monitoring returns, whatever its outcome, including a cancelled run.
 */
using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>Runs a program's own uninstaller, after an optional restore point, and records the run.</summary>
public sealed class UninstallService(
    InstalledAppsService inventory,
    IRestorePointService restorePoints,
    IPendingRebootDetector pendingReboot,
    IUninstallProcessLauncher launcher,
    IUninstallMonitorService monitor,
    UninstallHistoryStore history) : IUninstallService
{
    public async Task<UninstallSession> RunAsync(
        UninstallRequest request,
        IProgress<UninstallSession>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var app = request.App;
        var session = new UninstallSession(app, UninstallStage.Preparing, $"Preparing to uninstall {app.DisplayName}.");
        // Report assigns session, so later with-expressions build on the last reported stage and
        // carry its message and flags forward.
        UninstallSession Report(UninstallSession next)
        {
            progress?.Report(session = next);
            return next;
        }

        Report(session);
        // An app with no parsable uninstall command fails before any restore point or launch.
        if (!UninstallCommandParser.TryParse(app.UninstallString, out var command))
        {
            return Report(session with { Stage = UninstallStage.Failed, Message = $"{app.DisplayName} has no usable uninstall command." });
        }

        if (request.CreateRestorePoint)
        {
            Report(session with { Stage = UninstallStage.CreatingRestorePoint, Message = "Creating a restore point." });
            // The restore point is kept on the session without a report of its own; its message
            // first shows with the launching stage. A failed restore point does not stop the
            // uninstall.
            session = session with { RestorePoint = await Task.Run(() => restorePoints.TryCreate($"Before uninstalling {app.DisplayName}")) };
        }

        // When no restore point was attempted, the null message interpolates as empty, and
        // TrimStart drops the leading space. A pending reboot is recorded before launch.
        Report(session with
        {
            Stage = UninstallStage.Launching,
            Message = $"{session.RestorePoint?.Message} Starting the uninstaller of {app.DisplayName}.".TrimStart(),
            RebootPending = pendingReboot.HasPendingFileRenameOperations()
        });
        var launch = launcher.Launch(command);
        if (!launch.Success || launch.Process is null)
        {
            return Report(session with { Stage = UninstallStage.Failed, Message = $"The uninstaller did not start: {launch.Error}" });
        }

        Report(session with { Stage = UninstallStage.Monitoring, Message = "Waiting for the uninstaller to finish." });
        // The callback re-reads registration by product key, and the monitor uses it to decide
        // Removed.
        var result = await monitor.MonitorAsync(launch.Process, command, () => inventory.IsRegistered(app.ProductKey), cancellationToken);
        history.Add(new UninstallHistoryEntry(app.DisplayName, app.Publisher, app.DisplayVersion, DateTimeOffset.Now, result.Outcome));
        var message = result.Outcome switch
        {
            UninstallOutcome.Removed => $"{app.DisplayName} was removed.",
            UninstallOutcome.Cancelled => $"The uninstall of {app.DisplayName} was cancelled.",
            _ => $"{app.DisplayName} is still installed."
        };
        // A reboot noted before launch or signalled by the exit code is kept; for example, exit
        // code 3010 adds "Restart Windows to finish."
        return Report(session with
        {
            Stage = UninstallStage.Completed,
            Outcome = result.Outcome,
            RebootPending = session.RebootPending || result.RebootRequired,
            Message = result.RebootRequired ? message + " Restart Windows to finish." : message
        });
    }
}
