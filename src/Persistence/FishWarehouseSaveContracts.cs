/*
 * The fish warehouse replay phases and the store contract that reads and writes warehouse save
 * state for a save folder.
 */
using OrganizedCrime.Model;

namespace OrganizedCrime.Persistence;

/// <summary>
/// Inactive is first and Failed is last; both are defaults or end markers only by position, not by
/// explicit value.
/// </summary>
public enum FishWarehouseReplayPhase
{
    Inactive,
    Captured,
    RuntimeReady,
    ObjectsReplayed,
    NavigationReady,
    EmployeesReplayed,
    DeliveriesReleased,
    Complete,
    Failed
}

/// <summary>
/// Both methods return a bool for success and give a failure reason through an out string.
/// </summary>
public interface IFishWarehouseSaveStore
{
    bool TryRead(
        string saveFolder,
        out FishWarehouseSaveState state,
        out string failureReason);

    bool TryWrite(
        string saveFolder,
        FishWarehouseSaveState state,
        out string failureReason);
}
