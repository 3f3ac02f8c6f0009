namespace QuaroRel.Models;

/// <summary>One subkey of an Uninstall registry key with all of its values.</summary>
public sealed record UninstallRegistryEntry(string HiveName, string KeyPath, string ProductKey, IReadOnlyDictionary<string, object?> Values);

/// <summary>A program listed in the uninstall registry that the user can remove.</summary>
public sealed record InstalledApplication
{
    public required string ProductKey { get; init; }
    public required string DisplayName { get; init; }
    public required string Publisher { get; init; }
    public string? DisplayVersion { get; init; }
    public string? InstallLocation { get; init; }
    public string? UninstallString { get; init; }
    public required string HiveName { get; init; }
    public required string KeyPath { get; init; }
    public bool HasUninstaller { get; init; }
}

/// <summary>A parsed uninstall command; for MSI, ProductCode is the package to remove.</summary>
public sealed record UninstallCommand(string FileName, string Arguments, bool IsMsi, string? ProductCode = null);

public sealed record UninstallRequest(InstalledApplication App, bool CreateRestorePoint);

public enum UninstallStage { Preparing, CreatingRestorePoint, Launching, Monitoring, Completed, Failed }

public enum UninstallOutcome { Removed, StillInstalled, Cancelled }

/// <summary>A snapshot of one uninstall run as it advances.</summary>
public sealed record UninstallSession(
    InstalledApplication App,
    UninstallStage Stage,
    string Message,
    RestorePointResult? RestorePoint = null,
    UninstallOutcome? Outcome = null,
    bool RebootPending = false);

public sealed record UninstallMonitorResult(UninstallOutcome Outcome, int? ExitCode, bool RebootRequired);

public sealed record UninstallProcessLaunchResult(bool Success, IUninstallProcessHandle? Process, string? Error = null);

/// <summary>A launched uninstaller process.</summary>
public interface IUninstallProcessHandle
{
    int Id { get; }

    /// <summary>Null until the process has exited.</summary>
    int? ExitCode { get; }

    Task WaitForExitAsync(CancellationToken cancellationToken);
}

public sealed record SystemProtectionState(bool IsEnabled);

public sealed record RestorePointCreationResult(bool Success, string? Error = null);

public sealed record RestorePointResult(bool Created, string Message);

public sealed record UninstallHistoryEntry(string DisplayName, string Publisher, string? Version, DateTimeOffset At, UninstallOutcome Outcome);
