/*
 * Scans a captured snapshot of file-system entries, shortcuts, uninstall records, software
 * registry keys, services and scheduled tasks for remnants of removed software. Each match becomes
 * a candidate with a confidence, a risk and a default-selection flag. EvaluateSnapshot builds one
 * LeftoverMatchContext from the snapshot and request, and every Match method reads it: the
 * optional scan target, the installed apps, the normalized existing paths, and the names and
 * locations from uninstall records whose product key is not installed. Candidates are deduplicated
 * by Id, with the first one winning, then sorted by confidence, kind and display path.
 */
using System.IO;
using QuaroRel.Models;

namespace QuaroRel.Services;

public sealed class LeftoverMatchingService : ILeftoverMatchingService
{
    public IReadOnlyList<LeftoverCandidate> EvaluateSnapshot(LeftoverSnapshot snapshot, LeftoverScanRequest request)
    {
        // The context is built once so every matcher sees the same normalized path set and orphan
        // lists.
        var context = LeftoverMatchContext.From(snapshot, request);
        var candidates = new List<LeftoverCandidate>();
        // Ids are compared case-insensitively, and the category order below decides which
        // candidate survives a collision. Uninstall records and software keys both use
        // "registry|…" Ids, so when they collide the uninstall record's candidate is kept because
        // it is added first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in snapshot.FileSystem)
        {
            TryAdd(candidates, seen, MatchFileSystem(entry, context));
        }

        foreach (var shortcut in snapshot.Shortcuts)
        {
            TryAdd(candidates, seen, MatchShortcut(shortcut, context));
        }

        foreach (var entry in snapshot.UninstallEntries)
        {
            TryAdd(candidates, seen, MatchUninstallRecord(entry, context));
        }

        foreach (var key in snapshot.SoftwareKeys)
        {
            TryAdd(candidates, seen, MatchSoftwareKey(key, context));
        }

        foreach (var service in snapshot.Services)
        {
            TryAdd(candidates, seen, MatchService(service, context));
        }

        foreach (var task in snapshot.Tasks)
        {
            TryAdd(candidates, seen, MatchTask(task, context));
        }

        // Sort keys in order: High before Medium before everything else, then folders, files,
        // shortcuts, registry, services, tasks, then path. For example, a High shortcut sorts
        // ahead of a Medium folder, and a High folder sorts ahead of that High shortcut.
        return candidates
            .OrderBy(c => ConfidenceRank(c.Confidence))
            .ThenBy(c => KindRank(c.Kind))
            .ThenBy(c => c.DisplayPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Protective branches (system/runtime, Documents, shared vendor) run before the broad-root
    /// check and the positive signal checks. Such paths are therefore still reported, unselected,
    /// instead of being silently dropped.
    /// </summary>
    internal LeftoverCandidate? MatchFileSystem(LeftoverFileSystemEntry entry, LeftoverMatchContext context)
    {
        // A path that normalizes to empty cannot be matched or identified, so it yields nothing.
        var path = LeftoverPathSafety.Normalize(entry.Path);
        if (path.Length == 0)
        {
            return null;
        }

        // Anything at or under another installed app's recorded location is left alone. The
        // target's own location is excluded from this check inside IsOccupiedByInstalledApp.
        if (IsOccupiedByInstalledApp(path, context))
        {
            return null;
        }

        var kind = entry.IsDirectory ? LeftoverKind.Folders : LeftoverKind.Files;
        var signals = CollectPathSignals(path, context);
        var sharedVendorFolder = IsSharedVendorFolder(entry, context);
        var inDocuments = LeftoverPathSafety.IsDocumentsPath(path);
        // The runtime test runs on both the full path and the bare file name, so a runtime-looking
        // file is caught even in an ordinary folder.
        var runtimeOrSystemContext = LeftoverPathSafety.IsWindowsSystemPath(path)
            || LeftoverPathSafety.IsSharedDllDirectory(path)
            || LeftoverPathSafety.LooksLikeRuntime(path)
            || LeftoverPathSafety.LooksLikeRuntime(Path.GetFileName(path));

        var genericVendor = LeftoverPathSafety.IsGenericProgramDataVendorFolder(path, entry.ChildNames);

        // Reported even when signals is empty. Build would clear the selection anyway, because the
        // risk is not AppOwned.
        if (runtimeOrSystemContext)
        {
            return Build(kind, path, entry.SizeBytes, signals, LeftoverConfidence.Low, LeftoverRisk.Protected,
                selected: false, "Windows system, runtime, or shared DLL location — never auto-selected.", context.Target?.ProductKey, context.Target?.ProductName);
        }

        if (inDocuments)
        {
            // A scoped scan drops Documents entries without any signal. An unscoped scan reports
            // them with the placeholder signal "name-only".
            if (signals.Count == 0 && context.IsScoped)
            {
                return null;
            }

            return Build(kind, path, entry.SizeBytes, signals.Count == 0 ? new List<string> { "name-only" } : signals, LeftoverConfidence.Low, LeftoverRisk.Protected,
                selected: false, "User Documents path. Personal files are never auto-selected.", context.Target?.ProductKey, context.Target?.ProductName);
        }

        // The reason text tells the two cases apart: sharedVendorFolder takes precedence when both
        // flags are true.
        if (sharedVendorFolder || genericVendor)
        {
            return Build(kind, path, entry.SizeBytes, signals, LeftoverConfidence.Low, LeftoverRisk.ReviewRequired,
                selected: false,
                sharedVendorFolder
                    ? "Shared vendor folder that still contains other products — not auto-selected."
                    : "Generic ProgramData vendor folder with other items — not auto-selected.",
                context.Target?.ProductKey, context.Target?.ProductName);
        }

        // Broad roots are dropped only after the protective branches, so a broad root that is also
        // a system path still appears as Protected.
        if (LeftoverPathSafety.IsBroadRoot(path))
        {
            return null;
        }

        // This is the only file-system branch that asks for selection. In an unscoped scan the
        // "install-path" signal comes solely from orphan install locations.
        if (signals.Contains("install-path"))
        {
            return Build(kind, path, entry.SizeBytes, signals, LeftoverConfidence.High, LeftoverRisk.AppOwned,
                selected: true, "Install-directory remnant. Path matches the application's recorded install location.", context.Target?.ProductKey, context.Target?.ProductName);
        }

        // CollectPathSignals adds "appdata-path" only when "product-name" is already present. The
        // second test keeps this branch explicit about needing both.
        if (signals.Contains("appdata-path") && signals.Contains("product-name"))
        {
            return Build(kind, path, entry.SizeBytes, signals, LeftoverConfidence.Medium, LeftoverRisk.ReviewRequired,
                selected: false, "AppData folder matching the product name. Review before removing — it may contain user settings.", context.Target?.ProductKey, context.Target?.ProductName);
        }

        if (signals.Contains("product-name") && signals.Contains("publisher"))
        {
            return Build(kind, path, entry.SizeBytes, signals, LeftoverConfidence.Medium, LeftoverRisk.ReviewRequired,
                selected: false, "Folder matches both product name and publisher. Review before removing.", context.Target?.ProductKey, context.Target?.ProductName);
        }

        // A single name or publisher signal gives a low-confidence review item. A publisher-only
        // hit gets its own reason, because a publisher folder may hold several products.
        if (signals.Contains("product-name") || signals.Contains("publisher"))
        {
            var publisherOnly = signals.Contains("publisher") && !signals.Contains("product-name");
            return Build(kind, path, entry.SizeBytes, signals, LeftoverConfidence.Low, LeftoverRisk.ReviewRequired,
                selected: false,
                publisherOnly
                    ? "Publisher-only path match. Broad publisher folders are not auto-selected."
                    : "Name-only path match. Low confidence — not auto-selected.",
                context.Target?.ProductKey, context.Target?.ProductName);
        }

        // With no signal and no protective context, the entry is not a candidate.
        return null;
    }

    /// <summary>
    /// Only stale shortcuts are considered: a shortcut whose target still exists always yields
    /// nothing.
    /// </summary>
    internal LeftoverCandidate? MatchShortcut(LeftoverShortcutEntry shortcut, LeftoverMatchContext context)
    {
        var path = LeftoverPathSafety.Normalize(shortcut.Path);
        if (path.Length == 0)
        {
            return null;
        }

        if (shortcut.TargetExists)
        {
            return null;
        }

        // Either the shortcut itself or its target lying in a Windows system path excludes it
        // entirely.
        if (LeftoverPathSafety.IsWindowsSystemPath(path) || LeftoverPathSafety.IsWindowsSystemPath(shortcut.TargetPath))
        {
            return null;
        }

        var fullNameMatch = LeftoverPathSafety.NameMatchesText(shortcut.Name, context.Target?.ProductName)
            || LeftoverPathSafety.NameMatchesPath(path, context.Target?.ProductName)
            || LeftoverPathSafety.NameMatchesPath(shortcut.TargetPath, context.Target?.ProductName);
        // Orphan names come from uninstall records whose product key is not among the installed
        // apps. A shortcut named after one is selected in an unscoped scan only: nothing ties it to a target.
        var orphanUninstallMatch = !context.IsScoped && context.OrphanProductNames.Any(name => LeftoverPathSafety.NameMatchesText(shortcut.Name, name));

        // A target match is checked first and carries the target's key. An orphan match has no
        // product key and uses the shortcut's own name as the product name.
        if (fullNameMatch)
        {
            return Build(LeftoverKind.Shortcuts, path, 0, new[] { "product-name", "stale-shortcut" },
                LeftoverConfidence.High, LeftoverRisk.AppOwned, selected: true,
                "Start-menu shortcut named for this product whose target is missing.", context.Target?.ProductKey, context.Target?.ProductName);
        }

        if (orphanUninstallMatch)
        {
            return Build(LeftoverKind.Shortcuts, path, 0, new[] { "uninstall-metadata", "stale-shortcut" },
                LeftoverConfidence.High, LeftoverRisk.AppOwned, selected: true,
                "Start-menu shortcut for an orphaned uninstall record whose target is missing.", null, shortcut.Name);
        }

        // The unscoped fallback lists every remaining stale shortcut for review. A scoped scan
        // drops shortcuts that do not match the target.
        if (!context.IsScoped)
        {
            return Build(LeftoverKind.Shortcuts, path, 0, new[] { "stale-shortcut" },
                LeftoverConfidence.Low, LeftoverRisk.ReviewRequired, selected: false,
                "Stale shortcut whose target no longer exists. Not auto-selected without a product-name match.", null, shortcut.Name);
        }

        return null;
    }

    /// <summary>
    /// Produces a candidate only for uninstall records judged orphaned. In a scoped scan, the
    /// record must also belong to the target.
    /// </summary>
    internal LeftoverCandidate? MatchUninstallRecord(UninstallRegistryEntry entry, LeftoverMatchContext context)
    {
        // ReadString trims whitespace and surrounding quotes, so a quoted blank name also counts
        // as missing.
        var displayName = ReadString(entry, "DisplayName");
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        // Runtime packages are never offered as orphaned records.
        if (LeftoverPathSafety.LooksLikeRuntime(displayName))
        {
            return null;
        }

        var installLocation = ReadString(entry, "InstallLocation");
        var uninstallString = ReadString(entry, "UninstallString");
        var installMissing = InstallLocationMissing(installLocation, context);
        var uninstallMissing = UninstallTargetMissing(uninstallString, context);
        // Three ways to be orphaned: both the location and the uninstaller are gone; the location
        // is gone and there is no uninstall string; or the uninstaller is gone and no install
        // location was recorded. MSI uninstallers never count as missing, so a record with an MSI
        // uninstall string never passes any clause.
        var orphan = (installMissing && uninstallMissing)
            || (installMissing && string.IsNullOrWhiteSpace(uninstallString))
            || (uninstallMissing && !LeftoverPathSafety.IsRecordedInstallLocation(installLocation));

        if (!orphan)
        {
            return null;
        }

        // Matching by product key or by display name is enough. An unscoped scan keeps every
        // orphan.
        var sameProduct = context.Target != null
            && entry.ProductKey.Equals(context.Target.ProductKey, StringComparison.OrdinalIgnoreCase);
        var sameName = LeftoverPathSafety.NameMatchesText(displayName, context.Target?.ProductName);
        if (context.IsScoped && !sameProduct && !sameName)
        {
            return null;
        }

        // Path includes the hive. RegistryKeyPath below omits it, so consumers get the hive and
        // the relative key separately.
        var registryKeyPath = $"{entry.HiveName}\\{entry.KeyPath}\\{entry.ProductKey}";
        // Built directly rather than through Build, so that RegistryHive and RegistryKeyPath are
        // filled in.
        return new LeftoverCandidate
        {
            Id = $"registry|{registryKeyPath}",
            Kind = LeftoverKind.Registry,
            Path = registryKeyPath,
            DisplayPath = registryKeyPath,
            SizeBytes = 0,
            SizeLabel = "Registry",
            DetectionReason = "Orphaned uninstall record. The install location and/or uninstaller are missing.",
            Confidence = LeftoverConfidence.High,
            Risk = LeftoverRisk.AppOwned,
            RiskLabel = "App-owned remnant",
            IsSelectedByDefault = true,
            Signals = new[] { "uninstall-metadata" },
            ProductKey = entry.ProductKey,
            ProductName = displayName,
            RegistryHive = entry.HiveName,
            RegistryKeyPath = entry.KeyPath + "\\" + entry.ProductKey
        };
    }

    /// <summary>
    /// Needs a scan target, because the key is matched only against the target's product name and
    /// publisher. An unscoped scan yields nothing.
    /// </summary>
    internal LeftoverCandidate? MatchSoftwareKey(LeftoverRegistryKeyEntry key, LeftoverMatchContext context)
    {
        var keyPath = key.HiveName + "\\" + key.KeyPath;
        if (context.Target == null)
        {
            return null;
        }

        // The system-path test is applied to the key path without its hive prefix.
        if (LeftoverPathSafety.IsWindowsSystemPath(key.KeyPath))
        {
            return null;
        }

        var nameMatch = LeftoverPathSafety.NameMatchesPath(key.KeyPath, context.Target.ProductName);
        // The publisher counts only when it passes TokenIsUseful, which keeps weak publisher
        // strings from matching keys.
        var publisherMatch = LeftoverPathSafety.TokenIsUseful(context.Target.Publisher)
            && LeftoverPathSafety.NameMatchesPath(key.KeyPath, context.Target.Publisher);

        if (!nameMatch && !publisherMatch)
        {
            return null;
        }

        // A publisher-only key may be shared by the vendor's other products, so it is low
        // confidence and never selected.
        if (publisherMatch && !nameMatch)
        {
            return new LeftoverCandidate
            {
                Id = $"registry|{keyPath}",
                Kind = LeftoverKind.Registry,
                Path = keyPath,
                DisplayPath = keyPath,
                SizeBytes = 0,
                SizeLabel = "Registry",
                DetectionReason = "Broad publisher registry key. Other products may share it — not auto-selected.",
                Confidence = LeftoverConfidence.Low,
                Risk = LeftoverRisk.ReviewRequired,
                RiskLabel = "Review required",
                IsSelectedByDefault = false,
                Signals = new[] { "publisher" },
                ProductKey = context.Target.ProductKey,
                ProductName = context.Target.ProductName,
                RegistryHive = key.HiveName,
                RegistryKeyPath = key.KeyPath
            };
        }

        // Any product-name match, with or without the publisher, ends here: Medium confidence,
        // never selected by default.
        return new LeftoverCandidate
        {
            Id = $"registry|{keyPath}",
            Kind = LeftoverKind.Registry,
            Path = keyPath,
            DisplayPath = keyPath,
            SizeBytes = 0,
            SizeLabel = "Registry",
            DetectionReason = "Product-specific software registry key matching uninstall metadata.",
            Confidence = LeftoverConfidence.Medium,
            Risk = LeftoverRisk.ReviewRequired,
            RiskLabel = "Review required",
            IsSelectedByDefault = false,
            Signals = new[] { "product-name", "uninstall-metadata" },
            ProductKey = context.Target.ProductKey,
            ProductName = context.Target.ProductName,
            RegistryHive = key.HiveName,
            RegistryKeyPath = key.KeyPath
        };
    }

    /// <summary>
    /// Services need a target, and a name match on the service name, display name or image path.
    /// Build then forces Protected and unselected whatever is passed in.
    /// </summary>
    internal LeftoverCandidate? MatchService(LeftoverServiceEntry service, LeftoverMatchContext context)
    {
        if (context.Target == null)
        {
            return null;
        }

        var nameMatch = LeftoverPathSafety.NameMatchesText(service.Name, context.Target.ProductName)
            || LeftoverPathSafety.NameMatchesText(service.DisplayName, context.Target.ProductName)
            || LeftoverPathSafety.NameMatchesPath(service.ImagePath, context.Target.ProductName);

        if (!nameMatch)
        {
            return null;
        }

        // Checked after the name match, so a system-path or runtime service is dropped even when
        // its name matches.
        if (LeftoverPathSafety.IsWindowsSystemPath(service.ImagePath) || LeftoverPathSafety.LooksLikeRuntime(service.DisplayName))
        {
            return null;
        }

        return Build(LeftoverKind.Services, service.Name, 0, new[] { "product-name" },
            LeftoverConfidence.Low, LeftoverRisk.Protected, selected: false,
            "Service name matches the product. Uncertain services are never auto-selected or deleted in this phase.",
            context.Target.ProductKey, context.Target.ProductName);
    }

    /// <summary>
    /// Tasks follow the same rules as services. The task path is preferred as identity, falling
    /// back to the name when the path is blank.
    /// </summary>
    internal LeftoverCandidate? MatchTask(LeftoverTaskEntry task, LeftoverMatchContext context)
    {
        if (context.Target == null)
        {
            return null;
        }

        var nameMatch = LeftoverPathSafety.NameMatchesText(task.Name, context.Target.ProductName)
            || LeftoverPathSafety.NameMatchesPath(task.Path, context.Target.ProductName)
            || LeftoverPathSafety.NameMatchesPath(task.ExecPath, context.Target.ProductName);

        if (!nameMatch)
        {
            return null;
        }

        // The chosen string becomes both the Id suffix and the displayed path, so two tasks with
        // the same path collapse into one candidate.
        return Build(LeftoverKind.Tasks, string.IsNullOrWhiteSpace(task.Path) ? task.Name : task.Path, 0, new[] { "product-name" },
            LeftoverConfidence.Low, LeftoverRisk.Protected, selected: false,
            "Scheduled task name matches the product. Uncertain tasks are never auto-selected or deleted in this phase.",
            context.Target.ProductKey, context.Target.ProductName);
    }

    /// <summary>
    /// Returns the signal tags for a path. Without a target, only orphan install locations can
    /// produce signals, and then both "install-path" and "uninstall-metadata" are added together.
    /// </summary>
    private static List<string> CollectPathSignals(string path, LeftoverMatchContext context)
    {
        var signals = new List<string>();
        if (context.Target == null)
        {
            if (context.OrphanInstallLocations.Any(loc => LeftoverPathSafety.IsUnder(path, loc) || LeftoverPathSafety.PathsEqual(path, loc)))
            {
                signals.Add("install-path");
                signals.Add("uninstall-metadata");
            }

            return signals;
        }

        var target = context.Target;
        if (IsInstallPathMatch(path, target))
        {
            signals.Add("install-path");
        }

        if (LeftoverPathSafety.NameMatchesPath(path, target.ProductName))
        {
            signals.Add("product-name");
        }

        // The exact text "Publisher unavailable" is never treated as a publisher, even when it
        // passes TokenIsUseful.
        if (LeftoverPathSafety.TokenIsUseful(target.Publisher)
            && !target.Publisher.Equals("Publisher unavailable", StringComparison.OrdinalIgnoreCase)
            && LeftoverPathSafety.NameMatchesPath(path, target.Publisher))
        {
            signals.Add("publisher");
        }

        // A path in AppData or ProgramData gets "appdata-path" only if the product name already
        // matched.
        if (IsAppDataPath(path) && signals.Contains("product-name"))
        {
            signals.Add("appdata-path");
        }

        // Distinct drops repeated tags case-insensitively before the list is returned.
        return signals.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Known locations that are broad roots or Windows system paths are skipped. Otherwise a root
    /// location would mark every path beneath it as an install-path match.
    /// </summary>
    private static bool IsInstallPathMatch(string path, LeftoverScanTarget target)
    {
        foreach (var known in target.KnownLocations)
        {
            if (LeftoverPathSafety.IsBroadRoot(known) || LeftoverPathSafety.IsWindowsSystemPath(known))
            {
                continue;
            }

            if (LeftoverPathSafety.IsUnder(path, known) || LeftoverPathSafety.PathsEqual(path, known))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// ProgramData segments count as AppData here as well.
    /// </summary>
    private static bool IsAppDataPath(string path)
    {
        var segments = LeftoverPathSafety.Segments(path);
        return segments.Any(s => s.Equals("AppData", StringComparison.OrdinalIgnoreCase))
            || segments.Any(s => s.Equals("ProgramData", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A folder is shared when it holds at least two children and either contains another installed
    /// app's recorded location, or mixes target-named children with others in a publisher, Program
    /// Files or ProgramData path.
    /// </summary>
    private static bool IsSharedVendorFolder(LeftoverFileSystemEntry entry, LeftoverMatchContext context)
    {
        if (!entry.IsDirectory || entry.ChildNames.Count <= 1)
        {
            return false;
        }

        var normalized = LeftoverPathSafety.Normalize(entry.Path);
        // The test is reversed compared with IsOccupiedByInstalledApp: here the other app's
        // location lies beneath this folder.
        var underInstalledLocation = context.InstalledApps.Any(app =>
            LeftoverPathSafety.IsRecordedInstallLocation(app.InstallLocation)
            && LeftoverPathSafety.IsUnder(app.InstallLocation, normalized)
            && (context.Target == null || !app.ProductKey.Equals(context.Target.ProductKey, StringComparison.OrdinalIgnoreCase)));

        if (underInstalledLocation)
        {
            return true;
        }

        if (context.Target == null)
        {
            return false;
        }

        // Example: children "Foo" and "Bar" with target "Foo" give targetNameCount 1 and
        // otherCount 1. That counts as shared if the path contains the publisher or a Program
        // Files or ProgramData segment.
        var targetNameCount = entry.ChildNames.Count(child =>
            LeftoverPathSafety.NameMatchesText(child, context.Target.ProductName));
        var otherCount = entry.ChildNames.Count - targetNameCount;

        return targetNameCount > 0 && otherCount > 0
            && (LeftoverPathSafety.TokenIsUseful(context.Target.Publisher)
                && LeftoverPathSafety.NameMatchesPath(normalized, context.Target.Publisher)
                || LeftoverPathSafety.HasSegment(normalized, "Program Files")
                || LeftoverPathSafety.HasSegment(normalized, "ProgramData"));
    }

    /// <summary>
    /// Only the recorded install locations of installed apps other than the target can occupy a
    /// path.
    /// </summary>
    private static bool IsOccupiedByInstalledApp(string path, LeftoverMatchContext context)
    {
        foreach (var app in context.InstalledApps)
        {
            if (context.Target != null && app.ProductKey.Equals(context.Target.ProductKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!LeftoverPathSafety.IsRecordedInstallLocation(app.InstallLocation))
            {
                continue;
            }

            if (LeftoverPathSafety.PathsEqual(path, app.InstallLocation)
                || LeftoverPathSafety.IsUnder(path, app.InstallLocation))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An unrecorded location counts as missing. Otherwise the location is missing when neither it
    /// nor any path beneath it appears in ExistingPaths, which also holds every file-system entry
    /// from the snapshot.
    /// </summary>
    private static bool InstallLocationMissing(string? installLocation, LeftoverMatchContext context)
    {
        if (!LeftoverPathSafety.IsRecordedInstallLocation(installLocation))
        {
            return true;
        }

        var normalized = LeftoverPathSafety.Normalize(installLocation!);
        return !context.ExistingPaths.Contains(normalized)
            && !context.ExistingPaths.Any(p => LeftoverPathSafety.IsUnder(p, normalized));
    }

    /// <summary>
    /// A blank or unparseable uninstall string counts as missing. MSI commands and msiexec.exe
    /// count as present, since no file path can be checked for them. Other commands are looked up
    /// by exact normalized path only.
    /// </summary>
    private static bool UninstallTargetMissing(string? uninstallString, LeftoverMatchContext context)
    {
        if (string.IsNullOrWhiteSpace(uninstallString))
        {
            return true;
        }

        if (!UninstallCommandParser.TryParse(uninstallString, out var command) || command is null)
        {
            return true;
        }

        if (command.IsMsi)
        {
            return false;
        }

        var target = LeftoverPathSafety.Normalize(command.FileName);
        if (target.Length == 0)
        {
            return true;
        }

        if (target.EndsWith("msiexec.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !context.ExistingPaths.Contains(target);
    }

    /// <summary>
    /// Returns null when the value is absent or null. Otherwise it trims whitespace, then quotes:
    /// the value " \"C:\\Apps\\Foo\" " becomes C:\Apps\Foo.
    /// </summary>
    private static string? ReadString(UninstallRegistryEntry entry, string name)
    {
        if (!entry.Values.TryGetValue(name, out var raw) || raw is null)
        {
            return null;
        }

        return raw.ToString()?.Trim().Trim('"');
    }

    private static LeftoverCandidate Build(
        LeftoverKind kind,
        string path,
        long sizeBytes,
        IReadOnlyList<string> signals,
        LeftoverConfidence confidence,
        LeftoverRisk risk,
        bool selected,
        string reason,
        string? productKey,
        string? productName)
    {
        // Parsed as (selected && confidence != High) || risk != AppOwned. For example, a Medium
        // AppOwned request or a High ReviewRequired request both end up unselected.
        if (selected && confidence != LeftoverConfidence.High || risk != LeftoverRisk.AppOwned)
        {
            selected = false;
        }

        // Services and tasks are always Protected and unselected, whatever the caller passed.
        if (kind is LeftoverKind.Services or LeftoverKind.Tasks)
        {
            selected = false;
            risk = LeftoverRisk.Protected;
        }

        // The Id is "kind|path", for example "Folders|C:\Apps\Foo". Services and tasks show "—" as
        // their size, and registry candidates show "Registry".
        return new LeftoverCandidate
        {
            Id = $"{kind}|{path}",
            Kind = kind,
            Path = path,
            DisplayPath = path,
            SizeBytes = sizeBytes,
            SizeLabel = kind == LeftoverKind.Registry ? "Registry" : kind is LeftoverKind.Services or LeftoverKind.Tasks ? "—" : LeftoverText.FormatBytes(sizeBytes),
            DetectionReason = reason,
            Confidence = confidence,
            Risk = risk,
            RiskLabel = risk switch
            {
                LeftoverRisk.AppOwned => "App-owned remnant",
                LeftoverRisk.Protected => "Protected",
                _ => "Review required"
            },
            IsSelectedByDefault = selected,
            Signals = signals,
            ProductKey = productKey,
            ProductName = productName
        };
    }

    /// <summary>
    /// Null candidates are ignored, and for a repeated Id the earlier candidate stays.
    /// </summary>
    private static void TryAdd(List<LeftoverCandidate> candidates, HashSet<string> seen, LeftoverCandidate? candidate)
    {
        if (candidate is null)
        {
            return;
        }

        if (!seen.Add(candidate.Id))
        {
            return;
        }

        candidates.Add(candidate);
    }

    /// <summary>
    /// Any confidence other than High or Medium ranks last.
    /// </summary>
    private static int ConfidenceRank(LeftoverConfidence confidence) => confidence switch
    {
        LeftoverConfidence.High => 0,
        LeftoverConfidence.Medium => 1,
        _ => 2
    };

    /// <summary>
    /// Unlisted kinds sort after tasks.
    /// </summary>
    private static int KindRank(LeftoverKind kind) => kind switch
    {
        LeftoverKind.Folders => 0,
        LeftoverKind.Files => 1,
        LeftoverKind.Shortcuts => 2,
        LeftoverKind.Registry => 3,
        LeftoverKind.Services => 4,
        LeftoverKind.Tasks => 5,
        _ => 6
    };
}

/// <summary>
/// Holds the state that every matcher shares for one snapshot evaluation, built by From.
/// </summary>
internal sealed class LeftoverMatchContext
{
    public LeftoverScanTarget? Target { get; init; }

    /// <summary>
    /// A scan is scoped exactly when the request produced a target.
    /// </summary>
    public bool IsScoped => Target is not null;

    public required IReadOnlyList<InstalledApplication> InstalledApps { get; init; }

    /// <summary>
    /// Case-insensitive set of installed apps' product keys, used by From to tell orphan uninstall
    /// records apart.
    /// </summary>
    public required HashSet<string> InstalledProductKeys { get; init; }

    /// <summary>
    /// Normalized, case-insensitive paths known to exist: the snapshot's existing paths plus every
    /// file-system entry path.
    /// </summary>
    public required HashSet<string> ExistingPaths { get; init; }

    public required IReadOnlyList<string> OrphanProductNames { get; init; }

    public required IReadOnlyList<string> OrphanInstallLocations { get; init; }

    /// <summary>
    /// Gathers the existing paths, then collects the display names and recorded install locations
    /// of uninstall records whose product key is not installed.
    /// </summary>
    public static LeftoverMatchContext From(LeftoverSnapshot snapshot, LeftoverScanRequest request)
    {
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in snapshot.ExistingPaths)
        {
            var normalized = LeftoverPathSafety.Normalize(path);
            // Paths that normalize to empty are not added from ExistingPaths.
            if (normalized.Length > 0)
            {
                existing.Add(normalized);
            }
        }

        foreach (var entry in snapshot.FileSystem)
        {
            existing.Add(LeftoverPathSafety.Normalize(entry.Path));
        }

        var installedProductKeys = new HashSet<string>(snapshot.InstalledApps.Select(a => a.ProductKey), StringComparer.OrdinalIgnoreCase);
        var orphanNames = new List<string>();
        var orphanLocations = new List<string>();

        foreach (var record in snapshot.UninstallEntries)
        {
            // Records belonging to installed apps are never treated as orphans.
            if (installedProductKeys.Contains(record.ProductKey))
            {
                continue;
            }

            // Only a non-empty string DisplayName is used, and it is used as stored, without the
            // trimming that ReadString applies.
            if (record.Values.TryGetValue("DisplayName", out var rawName) && rawName is string name && name.Length > 0)
            {
                orphanNames.Add(name);
            }

            if (record.Values.TryGetValue("InstallLocation", out var rawLoc) && rawLoc is string loc
                && LeftoverPathSafety.IsRecordedInstallLocation(loc))
            {
                // Stored normalized, so that CollectPathSignals can compare them with normalized
                // entry paths.
                orphanLocations.Add(LeftoverPathSafety.Normalize(loc));
            }
        }

        // Target comes from LeftoverScanTarget.From; when it is null the scan is unscoped.
        return new LeftoverMatchContext
        {
            Target = LeftoverScanTarget.From(request),
            InstalledApps = snapshot.InstalledApps,
            InstalledProductKeys = installedProductKeys,
            ExistingPaths = existing,
            OrphanProductNames = orphanNames,
            OrphanInstallLocations = orphanLocations
        };
    }
}
