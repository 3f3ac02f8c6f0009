using CommunityToolkit.Mvvm.ComponentModel;
using QuaroRel.Services;

namespace QuaroRel.Models;

public sealed record StartupRegistration(string Id, string Name, string Command, string Location, bool IsEnabled);

/// <summary>A startup registration with what was found on disk for its command.</summary>
public sealed record StartupEntry(string Id, string Name, string Command, string Location, bool IsEnabled, string? TargetPath, bool TargetExists)
{
    public bool IsBroken => !TargetExists;
}

public sealed record WindowsPackageSnapshot(string FullName, string Name, string Publisher, string Version, bool IsFramework, bool IsNonRemovable, string SignatureKind);

public sealed record WindowsPackage(string FullName, string Name, string Publisher, string Version, bool IsProtected);

public sealed record WindowsPackageRemovalResult(bool Success, string? Error = null);

public sealed record OperationResult(bool Success, string Message);

/// <summary>The remembered settings; saved through IUninstallerSettingsStore.</summary>
public sealed class UninstallerSettings
{
    public bool CreateRestorePoint { get; set; } = true;
    public string? LicenseKey { get; set; }
}

public sealed record UpdateCheckResult(bool IsUpdateAvailable, string? LatestVersion, LicensePromptKind LicensePrompt, string? Error = null);

/// <summary>The live license state that the shell and the Pro modules watch.</summary>
public sealed partial class LicenseStatus : ObservableObject
{
    [ObservableProperty]
    private bool isLicensed;

    [ObservableProperty]
    private bool isExpired;
}
