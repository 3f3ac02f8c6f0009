using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Live System Protection probe. This indirection keeps the uninstaller
/// service free of platform details.
///
/// Tests substitute a probe returning specific SystemProtectionState values
/// without needing Windows or admin.
/// </summary>
public interface ISystemProtectionProbe
{
    /// <summary>
    /// Returns the current System Protection state without creating anything.
    /// </summary>
    SystemProtectionState Detect();
    /// <summary>
    /// Lets tests simulate elevated and non-elevated runs without admin rights.
    /// </summary>
    bool IsProcessElevated();
}
