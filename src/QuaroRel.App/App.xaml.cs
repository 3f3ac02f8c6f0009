/*
 * Builds every service and view model by hand at startup, shows the main window bound to the shell
 * view model, then awaits the shell's initialization and an update check before handing a license
 * prompt to the shell. Several view models receive the same instances: one inventory service, one
 * license service, one settings store, one history store and one HTTP client. The application
 * object itself is passed as the user-prompt implementation to the view models that ask for
 * confirmation.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using QuaroRel.Platform;
using QuaroRel.Services;
using QuaroRel.ViewModels;

namespace QuaroRel.App;

/// <summary>The composition root, and the user's prompts as message boxes (a risky action gets the warning icon).</summary>
public partial class App : Application, IUserPrompt
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Settings and history are JSON files in a per-user local application data folder, which
        // the stores create on their first write.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaroRel");
        var settings = new JsonUninstallerSettingsStore(Path.Combine(folder, "settings.json"));
        var history = new UninstallHistoryStore(Path.Combine(folder, "history.json"));
        // This one HttpClient, with its 20-second timeout, serves both license activation and the
        // update check.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var license = new LicenseService(http, new Uri("https://vendor.example/api/activate"), settings);
        var prompts = new LicensePromptCoordinator();
        var launcher = new WindowsShellLauncher();
        var support = new SupportInfo();
        var registry = new RegistryUninstallSource();
        var probe = new FileUninstallCommandProbe();
        // The same command probe is shared by the installed-apps inventory and the startup-apps
        // service.
        var inventory = new InstalledAppsService(registry, probe);
        var windowsApps = new WindowsAppsService(new AppxPackagesSource());
        var startupApps = new StartupAppsService(new RegistryStartupAppsSource(), probe);
        var uninstall = new UninstallService(inventory,
            new RestorePointService(new SystemProtectionProbe(), new PowerShellRestorePointCreator()),
            new RegistryPendingRebootDetector(), new ProcessUninstallLauncher(),
            new UninstallMonitorService(new RelatedProcessWaiter()), history);

        var shell = new MainShellViewModel(
            new DashboardViewModel(inventory, windowsApps, startupApps, history, license),
            new InstalledAppsViewModel(inventory, uninstall, settings, this, license),
            new WindowsAppsViewModel(windowsApps, this),
            new StartupAppsViewModel(startupApps, license),
            new LeftoverScannerViewModel(new WindowsLeftoverSnapshotSource(registry, inventory), new LeftoverMatchingService(),
                new WindowsLeftoverRemover(), this, license),
            new UninstallHistoryViewModel(history, license),
            new ToolsViewModel(launcher),
            new SettingsViewModel(license, license, settings, support),
            new ContactViewModel(support, launcher),
            license, support, license, launcher, prompts);
        MainWindow = new MainWindow { DataContext = shell };
        MainWindow.Show();
        // Initialization runs after Show, so the window is already visible while the shell loads
        // its data.
        await shell.InitializeAsync();

        // Runs only after initialization has finished; the check compares against this assembly's
        // version and also decides which license prompt to show.
        var update = await new UpdateCheckService(http, new Uri("https://vendor.example/quarorel/version.json"),
            typeof(App).Assembly.GetName().Version!, license, prompts).CheckAsync();
        if (update.IsUpdateAvailable)
        {
            Inform("Update available", $"QuaroRel {update.LatestVersion} is available at {support.Website}.");
        }

        // The prompt kind comes from the check result whether or not an update was found.
        shell.ShowLicensePrompt(update.LicensePrompt);
    }

    /// <summary>
    /// Any answer other than Yes returns false; danger swaps the question icon for the warning
    /// icon.
    /// </summary>
    public bool Confirm(string title, string message, bool danger = false) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, danger ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void Inform(string title, string message) => MessageBox.Show(message, title);
}
