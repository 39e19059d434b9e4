/*
 * Enums for the fish warehouse native navigation graph, its teardown steps, employee replay and
 * agent-type resolution, the staff return banner and closure planes.
 */
namespace OrganizedCrime.Model;

public enum FishWarehouseNativeNavigationGraphRole
{
    Default,
    Employee
}

public enum FishWarehouseNativeNavigationPathStatus
{
    PathComplete,
    PathPartial,
    PathInvalid
}

public enum FishWarehouseNativeNavigationTeardownOperationKind
{
    RemoveLink,
    RemoveData,
    ClearNativeSampleCache
}

/// <summary>
/// Fail is first, so an unset decision defaults to Fail rather than to a graph change.
/// </summary>
public enum FishWarehouseNativeGraphDecision
{
    Fail,
    AddSurfaceAndLink,
    AddLinkOnly,
    ReuseExistingPath
}

public enum FishWarehouseEmployeeReplayState
{
    Pending,
    Succeeded,
    Failed
}

/// <summary>
/// This enum has the same three members as FishWarehouseEmployeeReplayState but is a distinct type,
/// so the two cannot be assigned to each other without a cast.
/// </summary>
public enum FishWarehouseEmployeeAgentTypeResolutionStatus
{
    Pending,
    Succeeded,
    Failed
}

public enum FishWarehouseEmployeeAgentTypeResolutionSource
{
    PersistedId,
    SettingsName,
    PropertyDonor,
    GlobalDonor
}

/// <summary>
/// None is first, so the default banner operation is None.
/// </summary>
public enum FishWarehouseStaffReturnBannerOp
{
    None,
    Show,
    Hide
}

public enum FishWarehouseClosurePlane
{
    CeilingXZ,
    WallX,
    WallZ
}
