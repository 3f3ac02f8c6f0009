/*
 * Plays the whole machine for the services, so tests can build real services over in-memory lists
 * and then read what they did through Launched, Removed, Opened and RestorePoints. The flags start
 * cooperative: elevated, System Protection on, launches succeed, exit code zero and the
 * uninstaller deleting its own entry. Each test sets only the failure it studies. Launch hands out
 * a nested process whose wait edits Registry, which ties the launcher back to the registry source.
 */
using QuaroRel.Models;
using QuaroRel.Services;

namespace QuaroRel.Tests;

/// <summary>The tests' own Windows: one double for every port that reaches the machine.</summary>
internal sealed class FakeMachine : IUninstallRegistrySource, IUninstallCommandProbe, IUninstallProcessLauncher,
    IRelatedProcessWaiter, IPendingRebootDetector, ISystemProtectionProbe, IRestorePointCreator, IWindowsAppsSource, IStartupAppsSource,
    ILeftoverSnapshotSource, ILeftoverRemover, IUserPrompt, IShellLauncher
{
    public List<UninstallRegistryEntry> Registry { get; } = [];
    /// <summary>
    /// Case-insensitive, so FileExists matches a path whatever its letter case.
    /// </summary>
    public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<WindowsPackageSnapshot> Packages { get; } = [];
    public List<StartupRegistration> Startup { get; } = [];
    public LeftoverSnapshot Snapshot { get; set; } = new();
    public List<LeftoverCandidate> Removed { get; } = [];
    public List<string> Opened { get; } = [];
    public List<UninstallCommand> Launched { get; } = [];
    public bool Elevated { get; set; } = true;
    public bool ProtectionOn { get; set; } = true;
    public string? RestorePointError { get; set; }
    public int RestorePoints { get; private set; }
    public string? LaunchError { get; set; }
    public int ExitCode { get; set; }
    public bool UninstallerRemovesEntry { get; set; } = true;

    /// <summary>
    /// Builds an entry under the HKLM Uninstall key; ToDictionary throws if the same value name is
    /// passed twice.
    /// </summary>
    public static UninstallRegistryEntry Entry(string key, params (string Name, object? Value)[] values) =>
        new("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", key, values.ToDictionary(v => v.Name, v => v.Value));

    public void AddProgram(string key, string name)
    {
        var exe = $@"C:\Program Files\{name}\uninstall.exe";
        Files.Add(exe);
        Registry.Add(Entry(key, ("DisplayName", name), ("Publisher", "Acme Labs"), ("DisplayVersion", "1.0"),
            ("InstallLocation", $@"C:\Program Files\{name}"), ("UninstallString", $"\"{exe}\" /S")));
    }

    /// <summary>
    /// Returns a copy, so a caller holding the result does not see later edits made by the fake
    /// process.
    /// </summary>
    public IReadOnlyList<UninstallRegistryEntry> Enumerate() => Registry.ToList();
    public bool FileExists(string path) => Files.Contains(path);
    public Task WaitAsync(IUninstallProcessHandle process, UninstallCommand command, CancellationToken cancellationToken) => Task.CompletedTask;
    public bool HasPendingFileRenameOperations() => false;
    public SystemProtectionState Detect() => new(ProtectionOn);
    public bool IsProcessElevated() => Elevated;
    public LeftoverSnapshot Capture(LeftoverScanRequest request) => Snapshot;
    public bool Confirm(string title, string message, bool danger = false) => true;
    public void Inform(string title, string message) { }
    public void Open(string target) => Opened.Add(target);
    /// <summary>
    /// Explicit implementations let the other two sources share the name Enumerate with different
    /// element types.
    /// </summary>
    IReadOnlyList<WindowsPackageSnapshot> IWindowsAppsSource.Enumerate() => Packages.ToList();
    IReadOnlyList<StartupRegistration> IStartupAppsSource.Enumerate() => Startup.ToList();

    public UninstallProcessLaunchResult Launch(UninstallCommand command)
    {
        // Recorded before the outcome is decided, so failed launches appear in Launched too.
        Launched.Add(command);
        return new UninstallProcessLaunchResult(LaunchError is null, LaunchError is null ? new Process(this, command) : null, LaunchError);
    }

    /// <summary>
    /// The pre-increment counts every call, failed ones included; success depends only on
    /// RestorePointError being null.
    /// </summary>
    public RestorePointCreationResult Create(string description) => new(++RestorePoints > 0 && RestorePointError is null, RestorePointError);

    public Task<WindowsPackageRemovalResult> RemoveAsync(string packageFullName, CancellationToken cancellationToken = default) =>
        Task.FromResult(new WindowsPackageRemovalResult(Packages.RemoveAll(p => p.FullName == packageFullName) == 1));

    public OperationResult SetEnabled(string id, bool enabled)
    {
        var index = Startup.FindIndex(s => s.Id == id);
        Startup[index] = Startup[index] with { IsEnabled = enabled };
        return new OperationResult(true, "Changed.");
    }

    public OperationResult Remove(LeftoverCandidate candidate)
    {
        Removed.Add(candidate);
        return new OperationResult(true, "Removed.");
    }

    // Unless told otherwise, the uninstaller removes its program's entry before it exits.
    private sealed class Process(FakeMachine machine, UninstallCommand command) : IUninstallProcessHandle
    {
        public int Id => 42;
        public int? ExitCode { get; private set; }

        public Task WaitForExitAsync(CancellationToken cancellationToken)
        {
            if (machine.UninstallerRemovesEntry)
            {
                // Deletes each entry whose display name occurs in the command's file name, which
                // AddProgram guarantees for its own programs.
                machine.Registry.RemoveAll(e => command.FileName.Contains($"{e.Values["DisplayName"]}"));
            }

            // ExitCode stays null until the wait runs, then takes the machine's value at that
            // moment.
            ExitCode = machine.ExitCode;
            return Task.CompletedTask;
        }
    }
}
