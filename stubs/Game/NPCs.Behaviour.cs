// Stand-in for the game's Il2CppScheduleOne.NPCs.Behaviour: the NPC behaviour stack (NPCBehaviour)
// and its behaviours (checkpoint duty, patrols, sentry, body search, schedule, combat, pursuit,
// calling the police), plus the patrol routes and patrol groups.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs.Behaviour;

/// <summary>
/// One behaviour of an NPC. Enabled behaviours sit in the stack's enabled list; the stack makes the
/// one with the highest priority active (Activate the first time, Resume after a Pause).
/// </summary>
public class Behaviour : MonoBehaviour
{
    public string Name = string.Empty;
    public int Priority;
    public bool EnabledOnAwake;
    public bool _Enabled_k__BackingField;
    public bool Enabled => _Enabled_k__BackingField;
    public bool Active;

    /// <summary>True once activated and until deactivated (a paused behaviour resumes).</summary>
    public bool Started;

    public NPCBehaviour beh;
    public NPC Npc;

    public void Enable()
    {
        _Enabled_k__BackingField = true;
        if (beh != null) beh.AddEnabledBehaviour(this);
    }

    public void Disable()
    {
        _Enabled_k__BackingField = false;
        if (Active) Deactivate();
        if (beh != null) beh.RemoveEnabledBehaviour(this);
    }

    public virtual void Activate()
    {
        Active = true;
        Started = true;
    }

    public virtual void Resume()
    {
        Active = true;
    }

    public virtual void Pause()
    {
        Active = false;
    }

    public virtual void Deactivate()
    {
        Active = false;
        Started = false;
        if (beh != null && beh.activeBehaviour == this) beh.activeBehaviour = null;
    }
}

/// <summary>
/// The NPC's behaviour stack. On awake it collects the behaviours under it and enables those marked
/// EnabledOnAwake; the active behaviour is the enabled one with the highest priority.
/// </summary>
public class NPCBehaviour : MonoBehaviour
{
    public NPC npc;
    public Behaviour activeBehaviour;
    public Il2CppSystem.Collections.Generic.List<Behaviour> behaviourStack = new();
    public Il2CppSystem.Collections.Generic.List<Behaviour> enabledBehaviours = new();
    public CombatBehaviour CombatBehaviour;

    private void Awake()
    {
        behaviourStack = new Il2CppSystem.Collections.Generic.List<Behaviour>();
        enabledBehaviours = new Il2CppSystem.Collections.Generic.List<Behaviour>();
        foreach (var behaviour in GetComponentsInChildren<Behaviour>(true))
        {
            behaviour.beh = this;
            if (behaviour.Npc == null) behaviour.Npc = npc;
            behaviourStack.Add(behaviour);
            if (!behaviour.EnabledOnAwake) continue;
            behaviour._Enabled_k__BackingField = true;
            enabledBehaviours.Add(behaviour);
        }
        UpdateActiveBehaviour();
    }

    public void AddEnabledBehaviour(Behaviour behaviour)
    {
        if (behaviour == null) return;
        if (!enabledBehaviours.Contains(behaviour)) enabledBehaviours.Add(behaviour);
        UpdateActiveBehaviour();
    }

    public void RemoveEnabledBehaviour(Behaviour behaviour)
    {
        if (behaviour == null) return;
        enabledBehaviours.Remove(behaviour);
        if (activeBehaviour == behaviour)
        {
            if (behaviour.Active) behaviour.Deactivate();
            activeBehaviour = null;
        }
        UpdateActiveBehaviour();
    }

    /// <summary>Makes the enabled behaviour with the highest priority the active one.</summary>
    public void UpdateActiveBehaviour()
    {
        Behaviour best = null;
        foreach (var candidate in enabledBehaviours)
            if (candidate != null && candidate.Enabled && (best == null || candidate.Priority > best.Priority))
                best = candidate;
        if (best == activeBehaviour) return;
        var previous = activeBehaviour;
        activeBehaviour = best;
        if (previous != null && previous.Active) previous.Pause();
        if (best == null) return;
        if (best.Started) best.Resume();
        else best.Activate();
    }
}

/// <summary>
/// Checkpoint duty: the NPC stands at one of the assigned checkpoint's stand points. The checkpoint
/// is looked up from the checkpoint manager each time the duty starts or resumes.
/// </summary>
public class CheckpointBehaviour : Behaviour
{
    public CheckpointManager.ECheckpointLocation AssignedCheckpoint;
    public RoadCheckpoint Checkpoint;
    public Transform standPoint;

    public void SetCheckpoint(CheckpointManager.ECheckpointLocation location)
    {
        AssignedCheckpoint = location;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Activate()
    {
        base.Activate();
        TakePost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Resume()
    {
        base.Resume();
        TakePost();
    }

    public override void Deactivate()
    {
        LeavePost();
        base.Deactivate();
    }

    public void Disable_Networked(Il2CppFishNet.Connection.NetworkConnection connection)
    {
        Disable();
    }

    private void TakePost()
    {
        var manager = NetworkSingleton<CheckpointManager>.Instance;
        Checkpoint = manager != null ? manager.GetCheckpoint(AssignedCheckpoint) : null;
        if (Checkpoint == null) return;
        var assigned = Checkpoint.AssignedNPCs ??= new Il2CppSystem.Collections.Generic.List<NPC>();
        if (Npc != null && !assigned.Contains(Npc)) assigned.Add(Npc);
        var stands = Checkpoint.StandPoints;
        if (stands == null || stands.Length == 0) return;
        standPoint = stands[System.Math.Max(0, assigned.Count - 1) % stands.Length];
        if (Npc != null && standPoint != null) Npc.transform.position = standPoint.position;
    }

    private void LeavePost()
    {
        if (Checkpoint != null && Checkpoint.AssignedNPCs != null && Npc != null)
            Checkpoint.AssignedNPCs.Remove(Npc);
        Checkpoint = null;
        standPoint = null;
    }
}

/// <summary>The NPC's daily schedule; no own state is read.</summary>
public class ScheduleBehaviour : Behaviour
{
}

/// <summary>Standing guard at a sentry post.</summary>
public class SentryBehaviour : Behaviour
{
}

/// <summary>Searching a player's body.</summary>
public class BodySearchBehaviour : Behaviour
{
}

/// <summary>Walking a foot patrol with a patrol group.</summary>
public class FootPatrolBehaviour : Behaviour
{
    public PatrolGroup _Group_k__BackingField;
    public PatrolGroup Group => _Group_k__BackingField;
}

/// <summary>Driving a vehicle patrol route.</summary>
public class VehiclePatrolBehaviour : Behaviour
{
    public LandVehicle Vehicle;
    public VehiclePatrolRoute Route;
}

/// <summary>
/// A witness calling the police on a player: when it starts, the call goes to the law manager if the
/// target is still valid.
/// </summary>
public class CallPoliceBehaviour : Behaviour
{
    public PlayerScripts.Player Target;
    public Crime ReportedCrime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTargetValid()
    {
        return Target != null && !Target.IsArrested;
    }

    public override void Activate()
    {
        base.Activate();
        if (IsTargetValid() && Singleton<LawManager>.InstanceExists)
            Singleton<LawManager>.Instance.PoliceCalled(Target, ReportedCrime ?? new Crime());
        Disable();
    }
}

/// <summary>Fighting: the NPC's bare-hands weapon and the weapon it holds now.</summary>
public class CombatBehaviour : Behaviour
{
    public AvatarMeleeWeapon VirtualPunchWeapon;
    public AvatarWeapon currentWeapon;
}

/// <summary>A police officer's pursuit of a player, with the officer's three weapons.</summary>
public class PursuitBehaviour : CombatBehaviour
{
    public PoliceOfficer officer;
    public PlayerScripts.Player TargetPlayer;
    public AvatarEquippable Weapon_Baton;
    public AvatarEquippable Weapon_Taser;
    public AvatarEquippable Weapon_Gun;
}

/// <summary>A foot patrol route: a name and its waypoints.</summary>
public class FootPatrolRoute : MonoBehaviour
{
    public string RouteName = string.Empty;
    public Il2CppReferenceArray<Transform> Waypoints = new(0);
}

/// <summary>A vehicle patrol route: a name and its waypoints.</summary>
public class VehiclePatrolRoute : MonoBehaviour
{
    public string RouteName = string.Empty;
    public Il2CppReferenceArray<Transform> Waypoints = new(0);
}

/// <summary>The officers walking one foot patrol route together.</summary>
public class PatrolGroup : Il2CppSystem.Object
{
    public FootPatrolRoute Route;
    public Il2CppSystem.Collections.Generic.List<NPC> Members = new();
    public int CurrentWaypoint;

    public PatrolGroup(FootPatrolRoute route)
    {
        Route = route;
    }
}
