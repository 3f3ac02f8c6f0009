/*
 * Offers restore points only after two checks: elevation first, then System Protection. Each
 * refusal is turned into a sentence the user can read, and so is the creator's own error.
 */
using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>Creates a restore point when Windows allows it, and says why not otherwise.</summary>
public sealed class RestorePointService(ISystemProtectionProbe probe, IRestorePointCreator creator) : IRestorePointService
{
    public bool IsProcessElevated() => probe.IsProcessElevated();

    public SystemProtectionState DetectSystemProtection() => probe.Detect();

    public RestorePointResult TryCreate(string description)
    {
        // Elevation is checked first, so a non-admin run reports missing rights even when System
        // Protection is also off.
        if (!probe.IsProcessElevated())
        {
            return new RestorePointResult(false, "No restore point: it needs administrator rights.");
        }

        // The probe's Detect is called again on every attempt rather than reusing an earlier
        // state.
        if (!probe.Detect().IsEnabled)
        {
            return new RestorePointResult(false, "No restore point: System Protection is turned off.");
        }

        // A failure here is reported through the creator's Error text, prefixed the same way as
        // the two refusals above.
        var result = creator.Create(description);
        return result.Success
            ? new RestorePointResult(true, "Restore point created.")
            : new RestorePointResult(false, $"No restore point: {result.Error}");
    }
}
