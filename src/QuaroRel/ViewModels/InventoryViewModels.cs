/*
 * Four view models, for the dashboard and for the installed-app, Windows-app and startup modules.
 * Each loads its list from a service and raises events for the host instead of navigating itself.
 * Pro-only actions check the live license status at the moment of the command; when unlicensed,
 * they raise ManageLicenseRequested instead. Changes to the inventory are announced through
 * InventoryChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaroRel.Models;
using QuaroRel.Services;

namespace QuaroRel.ViewModels;

/// <summary>Counts of what is installed, the last recorded uninstall, and shortcuts to the modules.</summary>
public sealed partial class DashboardViewModel(
    InstalledAppsService apps,
    IWindowsAppsService windowsApps,
    IStartupAppsService startupApps,
    UninstallHistoryStore history,
    ILicenseStatusProvider license) : ObservableObject
{
    /// <summary>
    /// These events are only raised here; whoever subscribes decides which view to show.
    /// </summary>
    public event Action? InstalledAppsRequested, WindowsAppsRequested, StartupAppsRequested, ManageLicenseRequested;

    public LicenseStatus License => license.Current;

    [ObservableProperty] private int installedAppsCount;
    [ObservableProperty] private int windowsAppsCount;
    [ObservableProperty] private int startupAppsCount;
    [ObservableProperty] private int historyCount;
    [ObservableProperty] private string lastUninstall = "None recorded yet";

    public async Task LoadAsync()
    {
        // The loads run one after another. The Windows-app and startup counts come from those
        // services' caches, so they only change after a forced refresh or a cache reset there.
        InstalledAppsCount = (await apps.GetAppsAsync()).Count;
        WindowsAppsCount = (await windowsApps.GetPackagesAsync()).Count;
        StartupAppsCount = (await startupApps.GetEntriesAsync()).Count;
        RefreshHistoryTiles();
    }

    public void RefreshHistoryTiles()
    {
        var entries = history.Load();
        HistoryCount = entries.Count;
        // The first entry Load returns is shown as the last uninstall, with its time in the
        // current culture's short general format.
        LastUninstall = entries.FirstOrDefault() is { } last ? $"{last.DisplayName}: {last.Outcome}, {last.At:g}" : "None recorded yet";
    }

    [RelayCommand] private void OpenInstalledApps() => InstalledAppsRequested?.Invoke();
    [RelayCommand] private void OpenWindowsApps() => WindowsAppsRequested?.Invoke();
    [RelayCommand] private void OpenStartupApps() => StartupAppsRequested?.Invoke();
    [RelayCommand] private void ManageLicense() => ManageLicenseRequested?.Invoke();
}

/// <summary>The registry's programs: the official uninstall (Free) and the leftover review after it (Pro).</summary>
public sealed partial class InstalledAppsViewModel(
    InstalledAppsService inventory,
    IUninstallService uninstaller,
    IUninstallerSettingsStore settings,
    IUserPrompt prompt,
    ILicenseStatusProvider license) : ObservableObject
{
    public event Action<InstalledApplication>? LeftoverScanRequested;
    public event Action? InventoryChanged, ManageLicenseRequested;

    [ObservableProperty] private IReadOnlyList<InstalledApplication> apps = [];
    [ObservableProperty] private InstalledApplication? selectedApp;
    [ObservableProperty] private string status = "";

    /// <summary>
    /// Passing refresh forces the inventory service to read again rather than reuse its list.
    /// </summary>
    public async Task LoadAsync(bool refresh = false) => Apps = await inventory.GetAppsAsync(refresh);

    [RelayCommand]
    private async Task Uninstall()
    {
        // Nothing runs without a selected app and a confirmed prompt.
        if (SelectedApp is not { } app || !prompt.Confirm("Uninstall", $"Run the official uninstaller of {app.DisplayName}?"))
        {
            return;
        }

        // SyncProgress writes each stage's message into Status as it is reported. The
        // restore-point choice is read from settings at this moment.
        var session = await uninstaller.RunAsync(new UninstallRequest(app, settings.Current.CreateRestorePoint),
            new SyncProgress<UninstallSession>(s => Status = s.Message));
        // The list is refreshed and InventoryChanged raised whatever the outcome was.
        await LoadAsync(refresh: true);
        InventoryChanged?.Invoke();
        // The leftover review is offered only after a confirmed removal, and Request still checks
        // the license.
        if (session.Outcome == UninstallOutcome.Removed
            && prompt.Confirm("Review leftovers", $"{app.DisplayName} is gone. Review what it left behind?"))
        {
            Request(app);
        }
    }

    [RelayCommand]
    private void ScanLeftovers()
    {
        if (SelectedApp is { } app)
        {
            Request(app);
        }
    }

    /// <summary>
    /// Shared by both paths into a leftover scan; an unlicensed user gets the license request
    /// instead.
    /// </summary>
    private void Request(InstalledApplication app)
    {
        if (license.Current.IsLicensed)
        {
            LeftoverScanRequested?.Invoke(app);
        }
        else
        {
            ManageLicenseRequested?.Invoke();
        }
    }
}

/// <summary>Store and AppX packages and their confirmed removal.</summary>
public sealed partial class WindowsAppsViewModel(IWindowsAppsService service, IUserPrompt prompt) : ObservableObject
{
    public event Action? InventoryChanged;

    [ObservableProperty] private IReadOnlyList<WindowsPackage> packages = [];
    [ObservableProperty] private WindowsPackage? selectedPackage;
    [ObservableProperty] private string status = "";

    public async Task LoadAsync(bool refresh = false) => Packages = await service.GetPackagesAsync(refresh);

    [RelayCommand]
    private async Task Remove()
    {
        if (SelectedPackage is not { } package || !prompt.Confirm("Remove app", $"Remove {package.Name} for this user?", danger: true))
        {
            return;
        }

        var result = await service.RemoveAsync(package);
        Status = result.Message;
        if (result.Success)
        {
            InventoryChanged?.Invoke();
            // WindowsAppsService clears its cache after a successful removal, so a plain load
            // enumerates again.
            await LoadAsync();
        }
    }
}

/// <summary>Startup entries; enabling and disabling them is Pro.</summary>
public sealed partial class StartupAppsViewModel(IStartupAppsService service, ILicenseStatusProvider license) : ObservableObject
{
    public event Action? ManageLicenseRequested;

    [ObservableProperty] private IReadOnlyList<StartupEntry> entries = [];
    [ObservableProperty] private StartupEntry? selectedEntry;
    [ObservableProperty] private string status = "";

    public async Task LoadAsync(bool refresh = false) => Entries = await service.GetEntriesAsync(refresh);

    [RelayCommand]
    private async Task Toggle()
    {
        // The license is checked before the selection, so an unlicensed click asks for a license
        // even with nothing selected.
        if (!license.Current.IsLicensed)
        {
            ManageLicenseRequested?.Invoke();
            return;
        }

        if (SelectedEntry is { } entry)
        {
            // Flips the entry's current state. StartupAppsService drops its cache only on success,
            // so after a failed toggle the reload shows the old list.
            Status = service.SetEnabled(entry, !entry.IsEnabled).Message;
            await LoadAsync();
        }
    }
}
