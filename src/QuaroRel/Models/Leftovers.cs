/*
 * Defines the data of a leftover scan: a request naming an optional program, a snapshot of what
 * the machine holds, and the candidates judged from it. LeftoverScanTarget.From turns a scoped
 * request into the program's key, name and publisher plus the folders it is known to have used.
 * Those folders come from its recorded install location and from the folder of a non-MSI
 * uninstaller.
 */
using QuaroRel.Services;

namespace QuaroRel.Models;

/// <summary>
/// WindowsLeftoverRemover refuses Services and Tasks outright, deletes Folders as directories,
/// Registry as key trees and every other kind as a file.
/// </summary>
public enum LeftoverKind { Folders, Files, Shortcuts, Registry, Services, Tasks }

public enum LeftoverConfidence { High, Medium, Low }

/// <summary>
/// WindowsLeftoverRemover refuses Protected candidates whatever their kind.
/// </summary>
public enum LeftoverRisk { AppOwned, ReviewRequired, Protected }

/// <summary>One possible leftover, with why it was found and whether it is selected for removal by default.</summary>
public sealed record LeftoverCandidate
{
    public required string Id { get; init; }
    public required LeftoverKind Kind { get; init; }
    public required string Path { get; init; }
    /// <summary>
    /// This is the text that appears in the remover's result messages.
    /// </summary>
    public required string DisplayPath { get; init; }
    public long SizeBytes { get; init; }
    public required string SizeLabel { get; init; }
    public required string DetectionReason { get; init; }
    public required LeftoverConfidence Confidence { get; init; }
    public required LeftoverRisk Risk { get; init; }
    public required string RiskLabel { get; init; }
    public bool IsSelectedByDefault { get; init; }
    public required IReadOnlyList<string> Signals { get; init; }
    public string? ProductKey { get; init; }
    public string? ProductName { get; init; }
    /// <summary>
    /// Used only for the Registry kind, where the remover deletes the tree at RegistryKeyPath in
    /// this hive; Path is what it deletes for the other kinds.
    /// </summary>
    public string? RegistryHive { get; init; }
    public string? RegistryKeyPath { get; init; }
}

/// <summary>What a leftover scan saw on the machine, for the matcher to judge.</summary>
public sealed record LeftoverSnapshot
{
    public IReadOnlyList<LeftoverFileSystemEntry> FileSystem { get; init; } = [];
    public IReadOnlyList<LeftoverShortcutEntry> Shortcuts { get; init; } = [];
    public IReadOnlyList<UninstallRegistryEntry> UninstallEntries { get; init; } = [];
    public IReadOnlyList<LeftoverRegistryKeyEntry> SoftwareKeys { get; init; } = [];
    public IReadOnlyList<LeftoverServiceEntry> Services { get; init; } = [];
    public IReadOnlyList<LeftoverTaskEntry> Tasks { get; init; } = [];
    public IReadOnlyList<InstalledApplication> InstalledApps { get; init; } = [];
    /// <summary>
    /// Paths recorded by uninstall entries that still exist on disk, as collected by the snapshot
    /// source.
    /// </summary>
    public IReadOnlyList<string> ExistingPaths { get; init; } = [];
}

/// <summary>A scan request; App scopes it to one program, null scans for any leftovers.</summary>
public sealed record LeftoverScanRequest(InstalledApplication? App = null);

/// <summary>The program a scoped scan looks for, and the folders it is known to have used.</summary>
public sealed record LeftoverScanTarget(string ProductKey, string ProductName, string Publisher, IReadOnlyList<string> KnownLocations)
{
    /// <summary>
    /// Null for an unscoped scan.
    /// </summary>
    public static LeftoverScanTarget? From(LeftoverScanRequest request)
    {
        if (request.App is not { } app)
        {
            return null;
        }

        var known = new List<string>();
        // Only an absolute location narrower than a broad root is kept, so C:\Program Files is
        // dropped while C:\Program Files\Acme is kept.
        if (LeftoverPathSafety.IsRecordedInstallLocation(app.InstallLocation))
        {
            known.Add(LeftoverPathSafety.Normalize(app.InstallLocation));
        }

        // An MSI command's file is msiexec rather than anything in the program's folder, so only
        // other uninstallers add a folder.
        if (UninstallCommandParser.TryParse(app.UninstallString, out var command) && command is { IsMsi: false })
        {
            var file = LeftoverPathSafety.Normalize(command.FileName);
            var slash = file.LastIndexOf('\\');
            if (slash > 0)
            {
                known.Add(file[..slash]);
            }
        }

        return new LeftoverScanTarget(app.ProductKey, app.DisplayName, app.Publisher, known);
    }
}

public sealed record LeftoverFileSystemEntry(string Path, bool IsDirectory, long SizeBytes, IReadOnlyList<string> ChildNames);

/// <summary>
/// The snapshot source sets TargetExists when the target is unknown, so only a resolved, missing
/// target reads as absent.
/// </summary>
public sealed record LeftoverShortcutEntry(string Path, string Name, string? TargetPath, bool TargetExists);

public sealed record LeftoverRegistryKeyEntry(string HiveName, string KeyPath);

public sealed record LeftoverServiceEntry(string Name, string? DisplayName, string? ImagePath);

/// <summary>
/// Path is relative to the Tasks folder, and ExecPath is the task XML's first Command value.
/// </summary>
public sealed record LeftoverTaskEntry(string Name, string? Path, string? ExecPath);
