/*
 * Gathers what a leftover scan looks at and removes the candidates the user picks. The snapshot
 * source collects top-level program and data folders, Start Menu shortcuts, SOFTWARE vendor keys
 * under HKCU and HKLM, service keys and scheduled-task files into one LeftoverSnapshot for
 * ILeftoverMatchingService to judge. It reads the uninstall registry once and uses it both as
 * UninstallEntries and as the source of ExistingPaths. The remover sends files and folders to the
 * Recycle Bin and deletes registry key trees, refusing protected candidates, services and tasks.
 * Shortcut targets are read by late binding to the WScript.Shell COM object.
 */
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.VisualBasic.FileIO;
using QuaroRel.Models;
using QuaroRel.Services;
using static System.Environment;

namespace QuaroRel.Platform;

internal static class Shortcuts
{
    /// <summary>
    /// Null when the ProgID is not registered; Target then returns null for every shortcut.
    /// </summary>
    private static readonly Type? ShellType = Type.GetTypeFromProgID("WScript.Shell");

    /// <summary>Null when the shell tells none, as for an advertised shortcut.</summary>
    public static string? Target(string path)
    {
        if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || ShellType is null)
        {
            return null;
        }

        try
        {
            // Late-bound through dynamic, so a missing member surfaces as RuntimeBinderException,
            // which the catch below handles.
            dynamic shell = Activator.CreateInstance(ShellType)!;
            string target = shell.CreateShortcut(path).TargetPath;
            // An empty TargetPath is treated like an unresolvable shortcut.
            return target.Length > 0 ? target : null;
        }
        catch (Exception e) when (e is COMException or RuntimeBinderException)
        {
            return null;
        }
    }
}

/// <summary>Program and data folders, Start Menu shortcuts, SOFTWARE keys, services and tasks.</summary>
public sealed class WindowsLeftoverSnapshotSource(IUninstallRegistrySource registry, InstalledAppsService inventory) : ILeftoverSnapshotSource
{
    /// <summary>
    /// Deep enumeration skips reparse points, so junctions and links are neither entered nor
    /// counted, and it skips inaccessible entries instead of throwing.
    /// </summary>
    private static readonly EnumerationOptions Deep = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
    private static readonly EnumerationOptions Shallow = new() { IgnoreInaccessible = true };

    public LeftoverSnapshot Capture(LeftoverScanRequest request)
    {
        // Each entry later contributes its InstallLocation and its parsed uninstaller's file name
        // to ExistingPaths. Quotes are trimmed and environment variables expanded there, and a
        // path is kept only if it exists.
        var uninstall = registry.Enumerate();
        // Distinct drops a root listed twice, and empty results for folders this system lacks are
        // filtered out.
        SpecialFolder[] roots = [SpecialFolder.ProgramFiles, SpecialFolder.ProgramFilesX86, SpecialFolder.CommonApplicationData,
            SpecialFolder.ApplicationData, SpecialFolder.LocalApplicationData];
        // Each file under this folder becomes a task. Its Path is the text after this prefix, so
        // ...\Tasks\Vendor\Job gives \Vendor\Job, and its command is read from the file's XML.
        var tasks = Path.Combine(GetFolderPath(SpecialFolder.System), "Tasks");
        // Each top-level folder under the roots becomes one entry with the total size of all files
        // beneath it and the names of its direct children. A shortcut with an unknown target
        // counts as existing, so it is not reported broken. Each vendor key is listed first,
        // followed by its direct subkeys.
        return new LeftoverSnapshot
        {
            FileSystem =
            [
                .. roots.Select(GetFolderPath).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                    .SelectMany(root => Directory.EnumerateDirectories(root, "*", Shallow))
                    .Select(dir => new LeftoverFileSystemEntry(dir, true,
                        new DirectoryInfo(dir).EnumerateFiles("*", Deep).Sum(f => f.Length),
                        [.. Directory.EnumerateFileSystemEntries(dir, "*", Shallow).Select(p => Path.GetFileName(p))]))
            ],
            Shortcuts =
            [
                .. new[] { SpecialFolder.Programs, SpecialFolder.CommonPrograms }.Select(GetFolderPath)
                    .SelectMany(dir => Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.lnk", Deep) : [])
                    .Select(path => (path, target: Shortcuts.Target(path)))
                    .Select(s => new LeftoverShortcutEntry(s.path, Path.GetFileNameWithoutExtension(s.path), s.target, s.target is null || Path.Exists(s.target)))
            ],
            UninstallEntries = uninstall,
            SoftwareKeys =
            [
                .. from hive in new[] { "HKCU", "HKLM" }
                   from vendor in Hives.SubKeyNames(hive, "SOFTWARE")
                   from path in Hives.SubKeyNames(hive, $@"SOFTWARE\{vendor}").Select(p => $@"SOFTWARE\{vendor}\{p}").Prepend($@"SOFTWARE\{vendor}")
                   select new LeftoverRegistryKeyEntry(hive, path)
            ],
            Services = [.. Hives.SubKeyNames("HKLM", @"SYSTEM\CurrentControlSet\Services").Select(Service)],
            Tasks =
            [
                .. (Directory.Exists(tasks) ? Directory.EnumerateFiles(tasks, "*", Deep) : [])
                    .Select(file => new LeftoverTaskEntry(Path.GetFileName(file), file[tasks.Length..], TaskCommand(file)))
            ],
            InstalledApps = inventory.GetAppsAsync(refresh: true).GetAwaiter().GetResult(),
            ExistingPaths =
            [
                .. uninstall.SelectMany(e => new[]
                    {
                        e.Values.GetValueOrDefault("InstallLocation") as string,
                        UninstallCommandParser.TryParse(e.Values.GetValueOrDefault("UninstallString") as string, out var command) ? command.FileName : null
                    })
                    .OfType<string>().Select(p => ExpandEnvironmentVariables(p.Trim().Trim('"'))).Where(Path.Exists)
            ]
        };
    }

    /// <summary>
    /// A key that cannot be opened gives null display name and image path rather than failing the
    /// whole scan.
    /// </summary>
    private static LeftoverServiceEntry Service(string name)
    {
        using var key = Hives.Open("HKLM").OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{name}");
        return new LeftoverServiceEntry(name, key?.GetValue("DisplayName") as string, key?.GetValue("ImagePath") as string);
    }

    private static string? TaskCommand(string file)
    {
        try
        {
            // Takes the first element named Command at any depth, ignoring its namespace; a task
            // without one gives null.
            return XDocument.Load(file).Descendants().FirstOrDefault(e => e.Name.LocalName == "Command")?.Value;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            return null;
        }
    }
}

/// <summary>Files and folders to the Recycle Bin, registry keys deleted; Protected items, services and tasks refused.</summary>
public sealed class WindowsLeftoverRemover : ILeftoverRemover
{
    public OperationResult Remove(LeftoverCandidate candidate)
    {
        // These cases are refused before any deletion is tried.
        if (candidate.Risk == LeftoverRisk.Protected || candidate.Kind is LeftoverKind.Services or LeftoverKind.Tasks)
        {
            return new OperationResult(false, $"{candidate.DisplayPath} is protected and was not removed.");
        }

        try
        {
            switch (candidate.Kind)
            {
                case LeftoverKind.Registry:
                    using (var hive = Hives.Open(candidate.RegistryHive ?? ""))
                    {
                        // Deletes the whole tree; a key already gone still reports success because
                        // missing keys do not throw.
                        hive.DeleteSubKeyTree(candidate.RegistryKeyPath!, throwOnMissingSubKey: false);
                    }

                    break;
                case LeftoverKind.Folders:
                    // With OnlyErrorDialogs the shell shows only error dialogs; a cancelled dialog
                    // raises OperationCanceledException, which the catch below handles.
                    FileSystem.DeleteDirectory(candidate.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    break;
                default:
                    // Every other kind, such as files or shortcuts, is deleted as a single file.
                    FileSystem.DeleteFile(candidate.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    break;
            }

            return new OperationResult(true, $"{candidate.DisplayPath} removed.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or OperationCanceledException)
        {
            // Only the listed exception types become failed results carrying their message; any
            // other exception propagates.
            return new OperationResult(false, $"{candidate.DisplayPath} was not removed: {e.Message}");
        }
    }
}
