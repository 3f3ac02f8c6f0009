using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>
/// Judges a leftover snapshot: which items belong to the scanned program, how sure that is and
/// which are selected for removal by default.
/// </summary>
public interface ILeftoverMatchingService
{
    IReadOnlyList<LeftoverCandidate> EvaluateSnapshot(LeftoverSnapshot snapshot, LeftoverScanRequest request);
}
