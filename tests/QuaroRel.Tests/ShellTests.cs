/*
 * Drives the main shell end to end: navigation, the license prompt, uninstalling and the leftover
 * scan, all against FakeMachine and stores in a temp folder. Every test gets its own folder,
 * deleted in Dispose, and a fresh shell, so history, settings and prompt dismissals never carry
 * over. With every key refused, the user starts unlicensed, and Pro actions are expected to send
 * them to Settings unless a test sets IsLicensed itself.
 */
using QuaroRel.Models;
using QuaroRel.Services;
using QuaroRel.ViewModels;

namespace QuaroRel.Tests;

// The shell joined as App.xaml.cs joins it, over the tests' own machine and an activation server that refuses every key.
public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a unique folder for this test's settings and history files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly FakeMachine _machine = new();
    private readonly LicenseService _license;
    private readonly MainShellViewModel _shell;

    public ShellTests()
    {
        var settings = new JsonUninstallerSettingsStore(Path.Combine(_folder, "settings.json"));
        var history = new UninstallHistoryStore(Path.Combine(_folder, "history.json"));
        _license = new LicenseService(new HttpClient(FakeServer.RefusesEveryKey()), new Uri("https://vendor.example/activate"), settings);
        var inventory = new InstalledAppsService(_machine, _machine);
        var windowsApps = new WindowsAppsService(_machine);
        var startupApps = new StartupAppsService(_machine, _machine);
        // Built over the same inventory the view models read, so a removal here shows in the
        // Installed Apps list.
        var uninstall = new UninstallService(inventory, new RestorePointService(_machine, _machine), _machine, _machine,
            new UninstallMonitorService(_machine), history);
        var support = new SupportInfo();
        // FakeMachine fills every machine-facing argument and LicenseService serves both license
        // roles.
        _shell = new MainShellViewModel(
            new DashboardViewModel(inventory, windowsApps, startupApps, history, _license),
            new InstalledAppsViewModel(inventory, uninstall, settings, _machine, _license),
            new WindowsAppsViewModel(windowsApps, _machine),
            new StartupAppsViewModel(startupApps, _license),
            new LeftoverScannerViewModel(_machine, new LeftoverMatchingService(), _machine, _machine, _license),
            new UninstallHistoryViewModel(history, _license),
            new ToolsViewModel(_machine),
            new SettingsViewModel(_license, _license, settings, support),
            new ContactViewModel(support, _machine),
            _license, support, _license, _machine, new LicensePromptCoordinator());
        // The program, package and startup entry are added after the shell exists; tests that need
        // them call InitializeAsync, after which the dashboard counts are 1, 1 and 1.
        _machine.AddProgram("AcmeWidget", "Acme Widget");
        _machine.Packages.Add(new("Game_1", "Game", "Fun Co", "2", false, false, "Store"));
        _machine.Startup.Add(new("run|Sync", "Sync", @"C:\Tools\sync.exe", "HKCU Run", true));
    }

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task StartUnlicensed_ShowsTheUpgradePromptAndTheCounts()
    {
        await _shell.InitializeAsync();

        // The refused key leaves the user unlicensed, which shows the Upgrade prompt.
        Assert.Equal((true, LicensePromptKind.Upgrade), (_shell.IsLicensePromptVisible, _shell.LicensePromptKind));
        Assert.Equal((1, 1, 1), (_shell.Dashboard.InstalledAppsCount, _shell.Dashboard.WindowsAppsCount, _shell.Dashboard.StartupAppsCount));
    }

    [Fact]
    public async Task PromptCallToAction_OpensThePurchaseLinkAndStaysDismissed()
    {
        await _shell.InitializeAsync();

        // Opens the pricing page and dismisses the prompt; the second initialization keeps it
        // hidden because this shell's coordinator remembers the dismissal.
        _shell.OpenLicensePromptCtaCommand.Execute(null);
        await _shell.InitializeAsync();

        Assert.Equal(["https://vendor.example/pricing"], _machine.Opened);
        Assert.False(_shell.IsLicensePromptVisible);
    }

    [Fact]
    public void TilesAndLicenseLinks_MoveTheModuleAndTheSidebar()
    {
        // A tile both switches the module and moves the sidebar selection.
        _shell.Dashboard.OpenStartupAppsCommand.Execute(null);
        Assert.Equal("Startup Apps", _shell.SelectedNavigationItem?.Title);
        Assert.IsType<StartupAppsViewModel>(_shell.CurrentModuleViewModel);

        _shell.Contact.ManageLicenseCommand.Execute(null);
        Assert.Equal("Settings", _shell.SelectedNavigationItem?.Title);
        Assert.Same(_shell.Settings, _shell.CurrentModuleViewModel);

        _shell.ContactSupportCommand.Execute(null);
        // Opened holds only the mailto link, since no prompt action ran in this test.
        Assert.Equal(["mailto:support@vendor.example"], _machine.Opened);
    }

    [Fact]
    public async Task Uninstall_RemovesTheProgramAndReloadsTheList()
    {
        await _shell.InitializeAsync();
        var changed = false;
        _shell.InstalledApps.InventoryChanged += () => changed = true;
        // Single works because the constructor added exactly one program.
        _shell.InstalledApps.SelectedApp = _shell.InstalledApps.Apps.Single();

        // The fake uninstaller deletes the Acme Widget entry before exiting, so the reload finds
        // nothing and InventoryChanged fires.
        await _shell.InstalledApps.UninstallCommand.ExecuteAsync(null);

        Assert.True(changed);
        Assert.Empty(_shell.InstalledApps.Apps);
        Assert.Equal("Acme Widget was removed.", _shell.InstalledApps.Status);
        // The offer to review leftovers is Pro, so the unlicensed user lands on Settings.
        Assert.Same(_shell.Settings, _shell.CurrentModuleViewModel);
    }

    [Fact]
    public async Task ProActionsWhileUnlicensed_LandOnSettings()
    {
        await _shell.InitializeAsync();
        // Item 3 is Startup Apps, as the cast on the next line requires.
        _shell.SelectedNavigationItem = _shell.NavigationItems[3];
        // The toggle is refused while unlicensed, leaving the fake's entry enabled, as the last
        // assertion checks.
        await ((StartupAppsViewModel)_shell.CurrentModuleViewModel!).ToggleCommand.ExecuteAsync(null);
        Assert.Same(_shell.Settings, _shell.CurrentModuleViewModel);

        _shell.SelectedNavigationItem = _shell.NavigationItems[0];
        await _shell.LeftoverScanner.ScanCommand.ExecuteAsync(null);
        Assert.Same(_shell.Settings, _shell.CurrentModuleViewModel);
        Assert.True(_machine.Startup.Single().IsEnabled);
    }

    [Fact]
    public async Task LicensedLeftoverScan_ListsCandidatesAndRemovesOnlyTheSelected()
    {
        await _shell.InitializeAsync();
        // Sets the shared status directly, because the server refuses every key.
        _license.Current.IsLicensed = true;
        // The install folder is expected to be selected and the roaming folder only listed.
        _machine.Snapshot = new LeftoverSnapshot
        {
            FileSystem = [new(@"C:\Program Files\Acme Widget", true, 10, []), new(@"C:\Users\me\AppData\Roaming\Acme Widget", true, 10, [])]
        };
        _shell.InstalledApps.SelectedApp = _shell.InstalledApps.Apps.Single();

        // Switches to the scanner for the selected app; the scan itself runs on the next command.
        _shell.InstalledApps.ScanLeftoversCommand.Execute(null);
        Assert.Same(_shell.LeftoverScanner, _shell.CurrentModuleViewModel);
        await _shell.LeftoverScanner.ScanCommand.ExecuteAsync(null);
        Assert.Equal([true, false], _shell.LeftoverScanner.Items.Select(i => i.IsSelected));
        await _shell.LeftoverScanner.RemoveSelectedCommand.ExecuteAsync(null);

        // Only the selected install folder reaches the fake remover.
        Assert.Equal([@"C:\Program Files\Acme Widget"], _machine.Removed.Select(c => c.Path));
    }
}
