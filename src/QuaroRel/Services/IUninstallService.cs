using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Runs one uninstall of the selected program: optionally create a restore point,
/// run the uninstaller and watch the registry for completion, reporting the
/// session's progress along the way.
/// </summary>
public interface IUninstallService
{
    /// <summary>
    /// Progress receives session snapshots as stages advance; the returned session is the final
    /// state.
    /// </summary>
    Task<UninstallSession> RunAsync(
        UninstallRequest request,
        IProgress<UninstallSession>? progress = null,
        CancellationToken cancellationToken = default);
}
