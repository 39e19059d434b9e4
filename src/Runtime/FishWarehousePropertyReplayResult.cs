/*
 * Immutable record holding a replay state, three object counts and a failure reason, compared by
 * value.
 */
namespace OrganizedCrime.Runtime;

public sealed record FishWarehousePropertyReplayResult(
    FishWarehousePropertyReplayState State,
    int ExpectedObjectCount,
    int ResolvedObjectCount,
    int LoadedObjectCount,
    string FailureReason);
