/*
 * Wraps each leftover candidate in a tickable item and runs scans and removals for the leftover
 * page. A scan captures a snapshot on a worker thread, scoped to the app in Scope or to none, and
 * the matcher turns it into candidates. Removal sends every ticked candidate to the remover in
 * turn and then rescans. Both commands check the license first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaroRel.Models;
using QuaroRel.Services;

namespace QuaroRel.ViewModels;

/// <summary>A leftover the user may tick for removal; it starts ticked only when the matcher selects it.</summary>
public sealed partial class LeftoverItem(LeftoverCandidate candidate) : ObservableObject
{
    public LeftoverCandidate Candidate { get; } = candidate;

    /// <summary>
    /// Only the initial tick comes from the matcher; later ticks live on the item and are lost when
    /// the next scan replaces Items.
    /// </summary>
    [ObservableProperty] private bool isSelected = candidate.IsSelectedByDefault;
}

/// <summary>Scans for leftovers, of one program or of any, and removes the approved ones (Pro).</summary>
public sealed partial class LeftoverScannerViewModel(
    ILeftoverSnapshotSource source,
    ILeftoverMatchingService matcher,
    ILeftoverRemover remover,
    IUserPrompt prompt,
    ILicenseStatusProvider license) : ObservableObject
{
    public event Action? ManageLicenseRequested;

    [ObservableProperty] private InstalledApplication? scope;
    [ObservableProperty] private IReadOnlyList<LeftoverItem> items = [];
    [ObservableProperty] private string status = "";

    /// <summary>
    /// Scope stays set afterwards, so a later Scan command reuses it.
    /// </summary>
    public Task BeginScopedScan(InstalledApplication app)
    {
        Scope = app;
        return Scan();
    }

    [RelayCommand]
    private async Task Scan()
    {
        if (!license.Current.IsLicensed)
        {
            ManageLicenseRequested?.Invoke();
            return;
        }

        var request = new LeftoverScanRequest(Scope);
        Status = "Scanning…";
        var snapshot = await Task.Run(() => source.Capture(request));
        Items = [.. matcher.EvaluateSnapshot(snapshot, request).Select(c => new LeftoverItem(c))];
        // Counts ticked items right after the scan, which is the matcher's default selection.
        Status = $"{Items.Count} possible leftovers; {Items.Count(i => i.IsSelected)} selected.";
    }

    [RelayCommand]
    private async Task RemoveSelected()
    {
        if (!license.Current.IsLicensed)
        {
            ManageLicenseRequested?.Invoke();
            return;
        }

        var selected = Items.Where(i => i.IsSelected).Select(i => i.Candidate).ToList();
        if (selected.Count == 0
            || !prompt.Confirm("Remove leftovers", $"Remove the {selected.Count} selected items? Files go to the Recycle Bin.", danger: true))
        {
            return;
        }

        // Every selected item is attempted, and a failure does not stop the rest; failed messages
        // are collected.
        var failures = selected.Select(remover.Remove).Where(r => !r.Success).Select(r => r.Message).ToList();
        await Scan();
        // Set after the rescan so it replaces the scan's own status; for example, 3 selected with
        // 1 failure reads "Removed 2 of 3." followed by that failure's message.
        Status = $"Removed {selected.Count - failures.Count} of {selected.Count}. {string.Join(" ", failures)}".TrimEnd();
    }
}
