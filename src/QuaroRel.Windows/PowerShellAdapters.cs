/*
 * Runs Windows PowerShell scripts as hidden child processes, and builds restore-point creation and
 * AppX package listing and removal on them. Every script goes through RunAsync, which takes exit
 * code 0 as success and returns trimmed standard error as the error text. Arguments are embedded
 * in the script as single-quoted literals made by Quote.
 */
using System.Diagnostics;
using System.Text.Json;
using QuaroRel.Models;
using QuaroRel.Services;

namespace QuaroRel.Platform;

internal static class PowerShell
{
    /// <summary>
    /// Single-quoted PowerShell strings expand nothing and escape only a doubled quote, so it's
    /// becomes 'it''s'.
    /// </summary>
    public static string Quote(string text) => "'" + text.Replace("'", "''") + "'";

    public static async Task<(bool Success, string Output, string Error)> RunAsync(string script, CancellationToken cancellationToken = default)
    {
        try
        {
            // The whole script is one argument after -Command; -NonInteractive stops a script from
            // waiting for input that nobody can give.
            using var process = Process.Start(new ProcessStartInfo("powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", script])
            {
                RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            })!;
            // Both streams are drained concurrently while waiting, so a full output pipe cannot
            // stall the child.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            return (process.ExitCode == 0, await output, (await error).Trim());
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // The shell could not be started at all; this comes back as a failed run rather than
            // an exception.
            return (false, "", e.Message);
        }
    }
}

/// <summary>Checkpoint-Computer, as an application-uninstall restore point.</summary>
public sealed class PowerShellRestorePointCreator : IRestorePointCreator
{
    public RestorePointCreationResult Create(string description)
    {
        // -ErrorAction Stop makes a failed checkpoint a terminating error, so it shows up as a
        // nonzero exit code.
        var (success, _, error) = PowerShell.RunAsync(
            $"Checkpoint-Computer -Description {PowerShell.Quote(description)} -RestorePointType APPLICATION_UNINSTALL -ErrorAction Stop")
            .GetAwaiter().GetResult();
        return new RestorePointCreationResult(success, success ? null : error);
    }
}

/// <summary>The user's AppX packages through Get-AppxPackage and Remove-AppxPackage.</summary>
public sealed class AppxPackagesSource : IWindowsAppsSource
{
    /// <summary>
    /// @(...) keeps the JSON an array even for one package; the calculated properties rename fields
    /// and turn SignatureKind into text to match WindowsPackageSnapshot.
    /// </summary>
    private const string List =
        "ConvertTo-Json -Compress -InputObject @(Get-AppxPackage | Select-Object @{n='FullName';e={$_.PackageFullName}}, Name, Publisher, " +
        "Version, IsFramework, @{n='IsNonRemovable';e={$_.NonRemovable}}, @{n='SignatureKind';e={[string]$_.SignatureKind}})";

    public IReadOnlyList<WindowsPackageSnapshot> Enumerate()
    {
        var (success, output, _) = PowerShell.RunAsync(List).GetAwaiter().GetResult();
        // A failed run or JSON null gives an empty list; Web options match property names without
        // regard to case.
        return (success ? JsonSerializer.Deserialize<List<WindowsPackageSnapshot>>(output, JsonSerializerOptions.Web) : null) ?? [];
    }

    public async Task<WindowsPackageRemovalResult> RemoveAsync(string packageFullName, CancellationToken cancellationToken = default)
    {
        var (success, _, error) = await PowerShell.RunAsync($"Remove-AppxPackage -Package {PowerShell.Quote(packageFullName)} -ErrorAction Stop", cancellationToken);
        return new WindowsPackageRemovalResult(success, success ? null : error);
    }
}
