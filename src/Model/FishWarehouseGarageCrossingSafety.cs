/*
 * Enums for the fish warehouse garage crossing: door sides, frontage clearance decisions, how a
 * panel plane is sourced, target component kinds, the glide phase and glide actions.
 */
namespace OrganizedCrime.Model;

public enum FishWarehouseInteriorDoorSide
{
    West,
    East,
    South,
    North,
}

public enum FishWarehouseFrontageClearanceDecision
{
    Clear,
    OutsideEnvelope,
    Protected,
    NotEligible,
}

public enum FishWarehouseGaragePanelPlaneSource
{
    MeshCenterAndThinAxis,
    StaticBatchRendererBoundsCenterAndPanelRootUp,
}

public enum FishWarehouseGarageTargetComponentKind
{
    Renderer,
    Collider,
}

/// <summary>
/// Only two phases exist, so any state that is not Gliding is Idle.
/// </summary>
public enum FishWarehouseGarageCrossingPhase
{
    Idle,
    Gliding,
}

public enum FishWarehouseGarageCrossingActionKind
{
    None,
    BeginGlide,
    StepGlide,
    CompleteGlide,
}
