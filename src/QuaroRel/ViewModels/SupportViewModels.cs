/*
 * View models for the history, tools, settings and contact pages. History is shown only while the
 * license is active, checked again on each Reload. Settings read and write the shared settings
 * store. Tools and contact links open their targets through the shell launcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaroRel.Models;
using QuaroRel.Services;

namespace QuaroRel.ViewModels;

/// <summary>The uninstalls this app recorded; locked without Pro.</summary>
public sealed partial class UninstallHistoryViewModel(UninstallHistoryStore store, ILicenseStatusProvider license) : ObservableObject
{
    public event Action? ManageLicenseRequested;

    [ObservableProperty] private IReadOnlyList<UninstallHistoryEntry> entries = [];
    [ObservableProperty] private bool isLocked = true;

    public void Reload()
    {
        // Recomputed on every reload, so a newly activated license takes effect the next time
        // Reload runs.
        IsLocked = !license.Current.IsLicensed;
        // Locked history shows an empty list rather than the stored entries.
        Entries = IsLocked ? [] : store.Load();
    }

    [RelayCommand] private void ManageLicense() => ManageLicenseRequested?.Invoke();
}

public sealed record WindowsTool(string Name, string Target);

/// <summary>Windows' own tools for what this app does not do itself.</summary>
public sealed partial class ToolsViewModel(IShellLauncher launcher) : ObservableObject
{
    public event Action? RefreshInstalledAppsRequested;

    /// <summary>
    /// Each target is handed to the shell as is: a control panel file, an ms-settings URI or a
    /// program name.
    /// </summary>
    public IReadOnlyList<WindowsTool> Tools { get; } =
    [
        new("Programs and Features", "appwiz.cpl"),
        new("Apps settings", "ms-settings:appsfeatures"),
        new("Startup settings", "ms-settings:startupapps"),
        new("System Protection", "SystemPropertiesProtection.exe"),
        new("Disk Cleanup", "cleanmgr.exe"),
    ];

    [RelayCommand] private void Open(WindowsTool tool) => launcher.Open(tool.Target);
    [RelayCommand] private void RefreshInstalledApps() => RefreshInstalledAppsRequested?.Invoke();
}

/// <summary>License activation and the restore-point option.</summary>
public sealed partial class SettingsViewModel(
    ILicenseService licenseService,
    ILicenseStatusProvider license,
    IUninstallerSettingsStore settings,
    ISupportInfo support) : ObservableObject
{
    public LicenseStatus License => license.Current;
    public ISupportInfo Support => support;

    [ObservableProperty] private string licenseKey = "";
    [ObservableProperty] private string activationMessage = "";

    public bool CreateRestorePoint
    {
        get => settings.Current.CreateRestorePoint;
        // Every change is saved at once, then PropertyChanged is raised by hand because this
        // property is not generated.
        set
        {
            settings.Current.CreateRestorePoint = value;
            settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Only the result message is kept; the typed key is passed as is, and LicenseService trims it.
    /// </summary>
    [RelayCommand] private async Task Activate() => ActivationMessage = (await licenseService.ActivateAsync(LicenseKey)).Message;
}

/// <summary>How to reach support.</summary>
public sealed partial class ContactViewModel(ISupportInfo support, IShellLauncher launcher) : ObservableObject
{
    public event Action? ManageLicenseRequested;

    public string Email => support.Email;
    public string? Website => support.Website;
    public bool HasWebsite => support.Website is not null;

    [RelayCommand] private void EmailSupport() => launcher.Open(support.MailtoUri);
    /// <summary>
    /// Website is asserted non-null; HasWebsite is what tells the view whether one exists.
    /// </summary>
    [RelayCommand] private void OpenWebsite() => launcher.Open(support.Website!);
    [RelayCommand] private void ManageLicense() => ManageLicenseRequested?.Invoke();
}
