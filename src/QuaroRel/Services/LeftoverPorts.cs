using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>Reads from Windows what a leftover scan judges.</summary>
public interface ILeftoverSnapshotSource
{
    LeftoverSnapshot Capture(LeftoverScanRequest request);
}

/// <summary>Removes one approved leftover; refuses Protected candidates, services and tasks.</summary>
public interface ILeftoverRemover
{
    OperationResult Remove(LeftoverCandidate candidate);
}
