namespace QuaroRel.Services;

/// <summary>
/// Pending-reboot detection — checks whether a previous install job left
/// file-rename operations queued for the next boot.
/// </summary>
public interface IPendingRebootDetector
{
    /// <summary>
    /// True when a previous install scheduled file operations to run on next
    /// boot via the session-manager PendingFileRenameOperations list.
    /// </summary>
    bool HasPendingFileRenameOperations();
}
