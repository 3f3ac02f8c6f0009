/*
 * Starts an uninstaller through the shell, then waits for the helper processes it may leave
 * running. The launcher stores its start time in a ProcessHandle, and the waiter reads it back so
 * that only processes started since then count. For any other handle type, the waiter uses the
 * time of the call instead.
 */
using System.ComponentModel;
using System.Diagnostics;
using QuaroRel.Models;
using QuaroRel.Services;

namespace QuaroRel.Platform;

/// <summary>Starts the uninstaller through the shell, so Windows can ask for elevation.</summary>
public sealed class ProcessUninstallLauncher : IUninstallProcessLauncher
{
    public UninstallProcessLaunchResult Launch(UninstallCommand command)
    {
        try
        {
            // Taken before the start, so helpers that the uninstaller spawns at once still count
            // as started after it.
            var started = DateTime.Now;
            // Environment variables in the file name are expanded, and shell execution lets
            // Windows raise its elevation prompt.
            var process = Process.Start(new ProcessStartInfo(Environment.ExpandEnvironmentVariables(command.FileName), command.Arguments)
            {
                UseShellExecute = true
            });
            // A null process becomes a failure without a handle.
            return process is null
                ? new UninstallProcessLaunchResult(false, null, "Windows did not start the uninstaller.")
                : new UninstallProcessLaunchResult(true, new ProcessHandle(process, started));
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // Native error 1223 is the cancel answer to the elevation prompt.
            return new UninstallProcessLaunchResult(false, null, "The administrator prompt was cancelled.");
        }
        catch (Win32Exception e)
        {
            return new UninstallProcessLaunchResult(false, null, e.Message);
        }
    }
}

internal sealed class ProcessHandle(Process process, DateTime started) : IUninstallProcessHandle
{
    public DateTime Started => started;
    public int Id => process.Id;
    /// <summary>
    /// Stays null while the process is still running.
    /// </summary>
    public int? ExitCode => process.HasExited ? process.ExitCode : null;

    public Task WaitForExitAsync(CancellationToken cancellationToken) => process.WaitForExitAsync(cancellationToken);
}

/// <summary>Waits, half an hour at most, for the uninstaller's temp copies (Au_, Un_, _iu…) and msiexec clients.</summary>
public sealed class RelatedProcessWaiter : IRelatedProcessWaiter
{
    public async Task WaitAsync(IUninstallProcessHandle process, UninstallCommand command, CancellationToken cancellationToken)
    {
        var since = (process as ProcessHandle)?.Started ?? DateTime.Now;
        // Polls once a second until no related process remains or 30 minutes pass; cancellation
        // throws from Task.Delay.
        var deadline = DateTime.Now.AddMinutes(30);
        while (DateTime.Now < deadline && Process.GetProcesses().Any(p => IsRelated(p, since)))
        {
            await Task.Delay(1000, cancellationToken);
        }
    }

    /// <summary>
    /// Disposes each Process it receives, since GetProcesses creates one object per running
    /// process. Access errors while reading its name, session or start time count as unrelated.
    /// </summary>
    private static bool IsRelated(Process p, DateTime since)
    {
        try
        {
            var name = p.ProcessName;
            // Session 0's msiexec is the Windows Installer service, which idles on after any install.
            var related = name.StartsWith("Au_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Un_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("_iu", StringComparison.OrdinalIgnoreCase)
                || (name.Equals("msiexec", StringComparison.OrdinalIgnoreCase) && p.SessionId != 0);
            // The start-time check leaves out matching processes that were running before the
            // uninstall began.
            return related && p.StartTime >= since;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            p.Dispose();
        }
    }
}
