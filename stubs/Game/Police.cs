// Stand-in for the game's Il2CppScheduleOne.Police: police officers (NPCs with duty behaviours) and
// road checkpoints (barriers, detection areas and stand points under one root).
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using UnityEngine;

namespace Il2CppScheduleOne.Police;

/// <summary>A police officer: an NPC with duty behaviours. An awake officer lists itself in <see cref="Officers"/>.</summary>
public class PoliceOfficer : NPC
{
    public static Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers { get; set; } = new();

    public CheckpointBehaviour CheckpointBehaviour;
    public SentryBehaviour SentryBehaviour;
    public BodySearchBehaviour BodySearchBehaviour;
    public FootPatrolBehaviour FootPatrolBehaviour;
    public VehiclePatrolBehaviour VehiclePatrolBehaviour;
    public PursuitBehaviour PursuitBehaviour;
    public GameObject PoliceBelt;

    protected override void Awake()
    {
        base.Awake();
        if (!Officers.Contains(this)) Officers.Add(this);
    }

    protected override void OnDestroy()
    {
        Officers.Remove(this);
        base.OnDestroy();
    }
}

/// <summary>
/// A road checkpoint. Enabling it shows its container (barriers and cones); NPCs on duty there are
/// listed in <see cref="AssignedNPCs"/> and stand at <see cref="StandPoints"/>.
/// </summary>
public class RoadCheckpoint : MonoBehaviour
{
    public enum ECheckpointState
    {
        Disabled,
        Enabled,
    }

    public ECheckpointState ActivationState;
    public Il2CppSystem.Collections.Generic.List<NPC> AssignedNPCs = new();
    public Il2CppReferenceArray<Transform> StandPoints = new(0);
    public GameObject container;
    public CheckpointStopper Stopper1;
    public CheckpointStopper Stopper2;
    public BoxCollider SearchArea1;
    public BoxCollider SearchArea2;
    public VehicleDetector NPCVehicleDetectionArea1;
    public VehicleDetector NPCVehicleDetectionArea2;
    public BoxCollider VehicleObstacle1;
    public BoxCollider VehicleObstacle2;
    public VehicleDetector ImmediateVehicleDetector;
    public Il2CppReferenceArray<Transform> TrafficCones = new(0);

    /// <summary>Shows the container while enabled and hides it while disabled.</summary>
    public void ApplyState()
    {
        if (container != null) container.SetActive(ActivationState == ECheckpointState.Enabled);
    }

    public void Enable(Il2CppFishNet.Connection.NetworkConnection connection)
    {
        ActivationState = ECheckpointState.Enabled;
        ApplyState();
    }

    public void Disable()
    {
        ActivationState = ECheckpointState.Disabled;
        ApplyState();
    }
}

/// <summary>One barrier arm of a checkpoint; <see cref="blocker"/> is the part that blocks the road.</summary>
public class CheckpointStopper : MonoBehaviour
{
    public Transform blocker;
}

/// <summary>An area of a checkpoint that notices vehicles; no state is read.</summary>
public class VehicleDetector : MonoBehaviour
{
}
