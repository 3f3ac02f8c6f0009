using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Restore-point facade: reads System Protection state and creates single restore points.
/// </summary>
public interface IRestorePointService
{
    /// <summary>
    /// Whether the current process runs elevated, which restore-point creation may depend on.
    /// </summary>
    bool IsProcessElevated();

    /// <summary>
    /// Inspect current System Protection state. Pure read — does not create
    /// anything.
    /// </summary>
    SystemProtectionState DetectSystemProtection();

    /// <summary>
    /// Try to create a single restore point with the given description.
    /// </summary>
    RestorePointResult TryCreate(string description);
}
