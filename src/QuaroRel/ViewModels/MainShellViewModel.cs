/*
 * Acts as the top-level shell view model: it owns the navigation menu, switches the current module
 * view model, and shows or hides a license prompt overlay. Module view models raise events such as
 * navigation, license or inventory-change requests, and the constructor wires each one to
 * NavigateTo or to reloads of other modules. Menu selection and NavigateTo drive each other
 * through SelectedNavigationItem, and a reference check keeps them in step. InitializeAsync runs
 * after construction: it tries license auto-activation, loads the dashboard, installed apps and
 * history, then asks the prompt coordinator which prompt to show.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaroRel.Models;
using QuaroRel.Services;

namespace QuaroRel.ViewModels;

public partial class MainShellViewModel : ObservableObject
{
    /// <summary>
    /// Held privately and reached only through the event handlers and navigation items built in the
    /// constructor.
    /// </summary>
    private readonly WindowsAppsViewModel _windowsApps;
    private readonly StartupAppsViewModel _startupApps;
    private readonly UninstallHistoryViewModel _uninstallHistory;
    private readonly ToolsViewModel _tools;
    /// <summary>
    /// Null when no license service is supplied, in which case InitializeAsync skips
    /// auto-activation.
    /// </summary>
    private readonly ILicenseService? _licenseService;
    private readonly LicensePromptCoordinator _prompts;
    private readonly IShellLauncher _shell;

    public MainShellViewModel(
        DashboardViewModel dashboard,
        InstalledAppsViewModel installedApps,
        WindowsAppsViewModel windowsApps,
        StartupAppsViewModel startupApps,
        LeftoverScannerViewModel leftoverScanner,
        UninstallHistoryViewModel uninstallHistory,
        ToolsViewModel tools,
        SettingsViewModel settings,
        ContactViewModel contact,
        ILicenseStatusProvider licenseStatusProvider,
        ISupportInfo support,
        ILicenseService? licenseService = null,
        IShellLauncher? shell = null,
        LicensePromptCoordinator? prompts = null)
    {
        Dashboard = dashboard;
        InstalledApps = installedApps;
        Settings = settings;
        Contact = contact;
        LeftoverScanner = leftoverScanner;
        _windowsApps = windowsApps;
        _startupApps = startupApps;
        _uninstallHistory = uninstallHistory;
        _tools = tools;
        _licenseService = licenseService;
        // Optional collaborators fall back to default instances, so callers need to pass only the
        // required modules and providers.
        _prompts = prompts ?? new LicensePromptCoordinator();
        _shell = shell ?? new WindowsShellLauncher();
        Support = support;

        License = licenseStatusProvider.Current;
        // Runs on every property change of the status, not only on IsLicensed. While licensed,
        // each change notifies the coordinator again and hides any open prompt.
        License.PropertyChanged += (_, _) =>
        {
            if (License.IsLicensed)
            {
                _prompts.NotifyActivated();
                HideLicensePrompt();
            }
        };

        // Dashboard tiles and each module's license link go through NavigateTo, so the menu
        // selection follows the module shown.
        dashboard.InstalledAppsRequested += () => NavigateTo(InstalledApps);
        dashboard.WindowsAppsRequested += () => NavigateTo(_windowsApps);
        dashboard.StartupAppsRequested += () => NavigateTo(_startupApps);
        dashboard.ManageLicenseRequested += () => NavigateTo(Settings);
        // The scanner is given the chosen app before it is shown.
        installedApps.LeftoverScanRequested += app =>
        {
            leftoverScanner.BeginScopedScan(app);
            NavigateTo(LeftoverScanner);
        };
        // When the installed-app inventory changes, both the dashboard and the recorded history
        // are reloaded.
        installedApps.InventoryChanged += () =>
        {
            Dashboard.LoadAsync();
            _uninstallHistory.Reload();
        };
        installedApps.ManageLicenseRequested += () => NavigateTo(Settings);
        leftoverScanner.ManageLicenseRequested += () => NavigateTo(Settings);
        startupApps.ManageLicenseRequested += () => NavigateTo(Settings);
        uninstallHistory.ManageLicenseRequested += () => NavigateTo(Settings);
        contact.ManageLicenseRequested += () => NavigateTo(Settings);
        windowsApps.InventoryChanged += () => Dashboard.LoadAsync();
        tools.RefreshInstalledAppsRequested += () =>
        {
            InstalledApps.LoadAsync(refresh: true);
            Dashboard.LoadAsync();
        };

        // Menu order is display order. ViewModelTypes lets NavigateTo map a view model back to its
        // item, and because IsInstanceOfType is used, subclasses match too.
        NavigationItems =
        [
            new NavigationItem { Title = "Dashboard", Description = "Inventory overview", Icon = IconKind.Dashboard,
                Navigate = () => NavigateTo(Dashboard), ViewModelTypes = [typeof(DashboardViewModel)] },
            new NavigationItem { Title = "Installed Apps", Description = "Win32 registry inventory", Icon = IconKind.Apps,
                Navigate = () => NavigateTo(InstalledApps), ViewModelTypes = [typeof(InstalledAppsViewModel)] },
            new NavigationItem { Title = "Windows Apps", Description = "Store and AppX packages", Icon = IconKind.Windows,
                Navigate = () => NavigateTo(_windowsApps), ViewModelTypes = [typeof(WindowsAppsViewModel)] },
            new NavigationItem { Title = "Startup Apps", Description = "Run keys and Startup folders", Icon = IconKind.Startup,
                Navigate = () => NavigateTo(_startupApps), ViewModelTypes = [typeof(StartupAppsViewModel)] },
            new NavigationItem { Title = "Leftover Scanner", Description = "Conservative leftover review", Icon = IconKind.Search,
                Navigate = () => NavigateTo(leftoverScanner), ViewModelTypes = [typeof(LeftoverScannerViewModel)] },
            new NavigationItem { Title = "Uninstall History", Description = "Recorded by this app", Icon = IconKind.History,
                Navigate = () => NavigateTo(_uninstallHistory), ViewModelTypes = [typeof(UninstallHistoryViewModel)] },
            new NavigationItem { Title = "Tools", Description = "Safe Windows tools", Icon = IconKind.Tools,
                Navigate = () => NavigateTo(_tools), ViewModelTypes = [typeof(ToolsViewModel)] },
            new NavigationItem { Title = "Settings", Description = "License and support", Icon = IconKind.Gear,
                Navigate = () => NavigateTo(settings), ViewModelTypes = [typeof(SettingsViewModel)] },
            new NavigationItem { Title = "Contact", Description = "Email support", Icon = IconKind.Headset,
                Navigate = () => NavigateTo(contact), ViewModelTypes = [typeof(ContactViewModel)] }
        ];

        // The selection starts as null, so this assignment fires the change hook. The hook runs
        // the Dashboard item's Navigate, which makes the dashboard the first module shown.
        SelectedNavigationItem = NavigationItems[0];
    }

    public DashboardViewModel Dashboard { get; }
    public InstalledAppsViewModel InstalledApps { get; }
    public SettingsViewModel Settings { get; }
    public ContactViewModel Contact { get; }
    public LeftoverScannerViewModel LeftoverScanner { get; }
    public LicenseStatus License { get; }
    public ISupportInfo Support { get; }
    public string SupportEmail => Support.Email;
    public ObservableCollection<NavigationItem> NavigationItems { get; }

    /// <summary>
    /// Setting this runs OnSelectedNavigationItemChanged, which calls the item's Navigate.
    /// </summary>
    [ObservableProperty]
    private NavigationItem? selectedNavigationItem;

    [ObservableProperty]
    private object? currentModuleViewModel;

    [ObservableProperty]
    private bool isLicensePromptVisible;

    /// <summary>
    /// None means no prompt is showing, and HideLicensePrompt resets the value to it.
    /// </summary>
    [ObservableProperty]
    private LicensePromptKind licensePromptKind = LicensePromptKind.None;

    [ObservableProperty]
    private string licensePromptTitle = "";

    [ObservableProperty]
    private string licensePromptBody = "";

    [ObservableProperty]
    private string licensePromptPrimaryLabel = "";

    [ObservableProperty]
    private string licensePromptSecondaryLabel = "Not now";

    public string SafetyFooter =>
        "Official uninstaller first. Leftovers are removed only after you review and approve selected items. Protected Windows components are never removed.";

    public async Task InitializeAsync()
    {
        // Auto-activation runs first so that the prompt chosen at the end sees the status after
        // activation; its exceptions are swallowed.
        if (_licenseService is not null)
        {
            try
            {
                await _licenseService.TryAutoActivateAsync();
            }
            catch
            {
                // License activation errors must never block core actions.
            }
        }

        await Dashboard.LoadAsync();
        await InstalledApps.LoadAsync(refresh: false);
        _uninstallHistory.Reload();
        // The coordinator may return None, in which case ShowLicensePrompt hides the overlay
        // instead.
        ShowLicensePrompt(_prompts.AfterAutoActivate(License));
    }

    [RelayCommand]
    private void ManageLicense() => NavigateTo(Settings);

    [RelayCommand]
    private void OpenContact() => NavigateTo(Contact);

    [RelayCommand]
    private void ContactSupport()
    {
        _shell.Open(Support.MailtoUri);
    }

    [RelayCommand]
    private void OpenLicensePromptCta()
    {
        // The kind is read here, before DismissLicensePrompt resets it to None. Only Renewal opens
        // the renewal link; any other kind opens the purchase link, and each falls back to a fixed
        // address when the support info has none.
        var url = LicensePromptKind == LicensePromptKind.Renewal
            ? (Support.RenewalUrl ?? "https://vendor.example/pricing")
            : (Support.PurchaseUrl ?? "https://vendor.example/pricing");
        _shell.Open(url);
        DismissLicensePrompt();
    }

    [RelayCommand]
    private void DismissLicensePrompt()
    {
        // The coordinator is told the kind before HideLicensePrompt clears it. If these lines were
        // reversed, it would receive None.
        _prompts.Dismiss(LicensePromptKind);
        HideLicensePrompt();
    }

    public void ShowLicensePrompt(LicensePromptKind kind)
    {
        if (kind == LicensePromptKind.None)
        {
            HideLicensePrompt();
            return;
        }

        LicensePromptKind = kind;
        // Only Upgrade gets the subscription text. Every other non-None kind, Renewal included,
        // gets the renewal text.
        if (kind == LicensePromptKind.Upgrade)
        {
            LicensePromptTitle = "Subscribe to Wise Uninstaller Pro";
            LicensePromptBody =
                "You're using the free download of Wise Uninstaller. Please subscribe to Uninstaller Pro for leftover cleanup, " +
                "batch uninstall, Force Remove, startup enable/disable, and history. Official single-app uninstall stays available on Free. " +
                "This is not an Wise Cleaner license — those keys do not unlock Uninstaller.";
            LicensePromptPrimaryLabel = "View Uninstaller Pro";
        }
        else
        {
            LicensePromptTitle = "Renew Wise Uninstaller Pro";
            LicensePromptBody =
                "This Uninstaller Pro subscription has ended. Renew to keep leftover cleanup, batch uninstall, Force Remove, " +
                "startup toggles, and history. Wise Cleaner keys cannot renew Uninstaller.";
            LicensePromptPrimaryLabel = "Renew Uninstaller Pro";
        }

        LicensePromptSecondaryLabel = "Not now";
        IsLicensePromptVisible = true;
    }

    private void HideLicensePrompt()
    {
        IsLicensePromptVisible = false;
        LicensePromptKind = LicensePromptKind.None;
    }

    private void NavigateTo(object viewModel)
    {
        CurrentModuleViewModel = viewModel;
        // The first item whose types match wins. A view model not in the menu leaves the selection
        // unchanged.
        var item = NavigationItems.FirstOrDefault(item =>
            item.ViewModelTypes.Any(t => t.IsInstanceOfType(viewModel)));
        // Setting the selection calls the item's Navigate, which re-enters NavigateTo with the
        // same view model. On re-entry the item already equals the selection, so the nesting stops
        // after one call. For example, when a dashboard tile requests Windows Apps, the outer call
        // selects that item, the inner call finds it already selected and loads, and then the
        // outer call reaches its own load step.
        if (item is not null && !ReferenceEquals(SelectedNavigationItem, item))
            SelectedNavigationItem = item;

        // Only these four modules get a per-visit refresh here; the other modules get none on
        // navigation.
        if (viewModel is WindowsAppsViewModel windowsApps)
            windowsApps.LoadAsync(refresh: false);
        else if (viewModel is StartupAppsViewModel startupApps)
            startupApps.LoadAsync(refresh: false);
        else if (viewModel is UninstallHistoryViewModel history)
            history.Reload();
        else if (viewModel is DashboardViewModel dashboard)
            dashboard.RefreshHistoryTiles();
    }

    /// <summary>
    /// A null selection does nothing.
    /// </summary>
    partial void OnSelectedNavigationItemChanged(NavigationItem? value) => value?.Navigate();
}
