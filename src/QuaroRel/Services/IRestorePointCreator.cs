using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Creates a system restore point with the given description.
/// </summary>
public interface IRestorePointCreator
{
    /// <summary>
    /// Reports the creation outcome as a result value rather than a bare flag.
    /// </summary>
    RestorePointCreationResult Create(string description);
}
