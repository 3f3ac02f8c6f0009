using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>Where the live license state is read.</summary>
public interface ILicenseStatusProvider
{
    LicenseStatus Current { get; }
}

/// <summary>Activates a license key against the vendor's activation server.</summary>
public interface ILicenseService
{
    /// <summary>Activates the saved key again, if there is one.</summary>
    Task TryAutoActivateAsync(CancellationToken cancellationToken = default);

    Task<OperationResult> ActivateAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>
/// Only the activation server's answer licenses the app: there is no built-in key and no offline pass.
/// </summary>
public sealed class LicenseService(HttpClient http, Uri activationUri, IUninstallerSettingsStore settings)
    : ILicenseService, ILicenseStatusProvider
{
    public LicenseStatus Current { get; } = new();

    public async Task TryAutoActivateAsync(CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(settings.Current.LicenseKey))
        {
            await ActivateAsync(settings.Current.LicenseKey, cancellationToken);
        }
    }

    public async Task<OperationResult> ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        key = key.Trim();
        if (key.Length == 0)
        {
            return new OperationResult(false, "Enter a license key.");
        }

        try
        {
            using var response = await http.PostAsJsonAsync(activationUri, new { key }, cancellationToken);
            var status = response.IsSuccessStatusCode
                ? (await response.Content.ReadFromJsonAsync<ActivationAnswer>(cancellationToken))?.Status?.ToLowerInvariant()
                : null;
            if (status is not ("active" or "expired"))
            {
                return new OperationResult(false, $"The license key was not accepted ({(int)response.StatusCode} {response.ReasonPhrase}).");
            }

            Current.IsExpired = status == "expired";
            Current.IsLicensed = !Current.IsExpired;
            settings.Current.LicenseKey = key;
            settings.Save();
            return new OperationResult(Current.IsLicensed, Current.IsLicensed ? "Pro is active." : "This license has expired: renew it to keep Pro.");
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
        {
            return new OperationResult(false, $"The activation server could not be reached: {e.Message}");
        }
    }

    private sealed record ActivationAnswer(string? Status);
}

/// <summary>Decides which license prompt to show, and keeps a dismissed one away.</summary>
public sealed class LicensePromptCoordinator
{
    private readonly HashSet<LicensePromptKind> _dismissed = [];

    public LicensePromptKind AfterAutoActivate(LicenseStatus status)
    {
        var kind = status.IsLicensed ? LicensePromptKind.None
            : status.IsExpired ? LicensePromptKind.Renewal
            : LicensePromptKind.Upgrade;
        return _dismissed.Contains(kind) ? LicensePromptKind.None : kind;
    }

    public void Dismiss(LicensePromptKind kind) => _dismissed.Add(kind);

    /// <summary>A new license starts afresh: a later expiry prompts again.</summary>
    public void NotifyActivated() => _dismissed.Clear();
}

/// <summary>Opens links and files through the Windows shell.</summary>
public sealed class WindowsShellLauncher : IShellLauncher
{
    public void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}

/// <summary>The vendor's support and purchase addresses.</summary>
public sealed class SupportInfo : ISupportInfo
{
    public string Email => "support@vendor.example";
    public string? Website => "https://vendor.example";
    public string PurchaseUrl => "https://vendor.example/pricing";
    public string RenewalUrl => "https://vendor.example/renew";
    public string MailtoUri => $"mailto:{Email}";
}
