using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Which license prompt, if any, the update check asks the UI to show.
/// </summary>
public enum LicensePromptKind
{
    /// <summary>
    /// No license prompt is shown.
    /// </summary>
    None,
    Upgrade,
    Renewal,
}

/// <summary>
/// Checks for an available update and any license prompt to show.
/// </summary>
public interface IUpdateCheckService
{
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);
}
