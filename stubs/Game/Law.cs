// Stand-in for the game's Il2CppScheduleOne.Law: the checkpoint manager, the law manager (police
// calls, foot and vehicle patrols), the scheduled law activity instances that start and end them
// (officers go back to their station at the end) and the curfew, which follows the game clock.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.Law;

/// <summary>Holds the road checkpoints by location and turns them on and off with officers.</summary>
public class CheckpointManager : NetworkSingleton<CheckpointManager>
{
    /// <summary>The checkpoint locations. Names travel as text and match S1API's; Western is 0.</summary>
    public enum ECheckpointLocation
    {
        Western = 0,
        Docks,
        NorthResidential,
        EastResidential,
        HighwayCheckpoint,
        RavenCreekCheckpoint,
        NorthtownCheckpoint,
        Fishbridge,
    }

    public RoadCheckpoint WesternCheckpoint;
    public RoadCheckpoint DocksCheckpoint;
    public RoadCheckpoint NorthResidentialCheckpoint;
    public RoadCheckpoint EastResidentialCheckpoint;
    public RoadCheckpoint HighwayCheckpoint;
    public RoadCheckpoint RavenCreekCheckpoint;
    public RoadCheckpoint NorthtownCheckpoint;
    public RoadCheckpoint FishbridgeCheckpoint;

    public RoadCheckpoint GetCheckpoint(ECheckpointLocation location) => location switch
    {
        ECheckpointLocation.Western => WesternCheckpoint,
        ECheckpointLocation.Docks => DocksCheckpoint,
        ECheckpointLocation.NorthResidential => NorthResidentialCheckpoint,
        ECheckpointLocation.EastResidential => EastResidentialCheckpoint,
        ECheckpointLocation.HighwayCheckpoint => HighwayCheckpoint,
        ECheckpointLocation.RavenCreekCheckpoint => RavenCreekCheckpoint,
        ECheckpointLocation.NorthtownCheckpoint => NorthtownCheckpoint,
        ECheckpointLocation.Fishbridge => FishbridgeCheckpoint,
        _ => null,
    };

    internal void SetCheckpoint(ECheckpointLocation location, RoadCheckpoint checkpoint)
    {
        switch (location)
        {
            case ECheckpointLocation.Western: WesternCheckpoint = checkpoint; break;
            case ECheckpointLocation.Docks: DocksCheckpoint = checkpoint; break;
            case ECheckpointLocation.NorthResidential: NorthResidentialCheckpoint = checkpoint; break;
            case ECheckpointLocation.EastResidential: EastResidentialCheckpoint = checkpoint; break;
            case ECheckpointLocation.HighwayCheckpoint: HighwayCheckpoint = checkpoint; break;
            case ECheckpointLocation.RavenCreekCheckpoint: RavenCreekCheckpoint = checkpoint; break;
            case ECheckpointLocation.NorthtownCheckpoint: NorthtownCheckpoint = checkpoint; break;
            case ECheckpointLocation.Fishbridge: FishbridgeCheckpoint = checkpoint; break;
        }
    }

    /// <summary>
    /// Enables the checkpoint and puts up to <paramref name="requestedOfficers"/> officers from the
    /// closest station on duty there, or disables it and sends its officers back.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCheckpointEnabled(ECheckpointLocation location, bool enabled, int requestedOfficers)
    {
        var checkpoint = GetCheckpoint(location);
        if (checkpoint == null) return;
        if (!enabled)
        {
            ReleaseOfficers(checkpoint);
            checkpoint.Disable();
            return;
        }
        checkpoint.Enable(null);
        var station = PoliceStation.GetClosestPoliceStation(checkpoint.transform.position);
        var assigned = checkpoint.AssignedNPCs ??= new Il2CppSystem.Collections.Generic.List<NPC>();
        while (station != null && assigned.Count < requestedOfficers)
        {
            var officer = station.PullOfficer();
            if (officer == null || officer.CheckpointBehaviour == null) break;
            officer.CheckpointBehaviour.SetCheckpoint(location);
            officer.CheckpointBehaviour.Enable();
            if (!assigned.Contains(officer)) assigned.Add(officer);
        }
    }

    private static void ReleaseOfficers(RoadCheckpoint checkpoint)
    {
        var assigned = checkpoint.AssignedNPCs;
        if (assigned == null) return;
        var officers = new System.Collections.Generic.List<NPC>();
        foreach (var npc in assigned) officers.Add(npc);
        foreach (var npc in officers)
        {
            if (npc is PoliceOfficer officer && officer != null)
            {
                if (officer.CheckpointBehaviour != null && officer.CheckpointBehaviour.Enabled)
                    officer.CheckpointBehaviour.Disable();
                PoliceStation.ReturnFromDuty(officer);
            }
        }
        assigned.Clear();
    }
}

/// <summary>A crime a player is reported for.</summary>
public class Crime : Il2CppSystem.Object
{
    public string CrimeName = "Crime";
}

/// <summary>
/// The police side of the law: reports of crimes and the start of patrols. Scheduled law activity
/// (the entries of <see cref="Schedule"/>) starts when the clock reaches each entry's start time and
/// ends at its end time.
/// </summary>
public class LawManager : Singleton<LawManager>
{
    public System.Collections.Generic.List<LawActivity> Schedule = new();

    /// <summary>Someone called the police on the player: the police start investigating them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PoliceCalled(Player target, Crime crime)
    {
        var data = target != null ? target.CrimeData : null;
        if (data != null && data.CurrentPursuitLevel == PlayerCrimeData.EPursuitLevel.None)
            data.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.Investigating);
    }

    /// <summary>Sends up to <paramref name="requestedMembers"/> officers from the closest station on the route.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PatrolGroup StartFootpatrol(FootPatrolRoute route, int requestedMembers)
    {
        if (route == null) return null;
        var group = new PatrolGroup(route);
        var start = route.Waypoints != null && route.Waypoints.Length > 0 ? route.Waypoints[0].position : route.transform.position;
        var station = PoliceStation.GetClosestPoliceStation(start);
        while (station != null && group.Members.Count < requestedMembers)
        {
            var officer = station.PullOfficer();
            if (officer == null) break;
            group.Members.Add(officer);
            var behaviour = officer.FootPatrolBehaviour;
            if (behaviour == null) continue;
            behaviour._Group_k__BackingField = group;
            behaviour.Enable();
        }
        return group;
    }

    /// <summary>Deploys a car and an officer from the closest station onto the route.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PoliceOfficer StartVehiclePatrol(VehiclePatrolRoute route)
    {
        if (route == null) return null;
        var start = route.Waypoints != null && route.Waypoints.Length > 0 ? route.Waypoints[0].position : route.transform.position;
        var station = PoliceStation.GetClosestPoliceStation(start);
        if (station == null || station.AvailableVehicleCount <= 0) return null;
        var officer = station.PullOfficer();
        if (officer == null) return null;
        var car = station.DeployVehicle();
        officer._AssignedVehicle_k__BackingField = car;
        officer.EnterVehicle(car);
        if (car != null && car.Agent != null && route.Waypoints != null && route.Waypoints.Length > 0)
            car.Agent.Navigate(route.Waypoints[0].position);
        var behaviour = officer.VehiclePatrolBehaviour;
        if (behaviour != null)
        {
            behaviour.Vehicle = car;
            behaviour.Route = route;
            behaviour.Enable();
        }
        return officer;
    }

    /// <summary>Ends every scheduled activity whose end time is <paramref name="time"/> (hhmm), then starts those starting then.</summary>
    public void OnMinutePass(int time)
    {
        foreach (var activity in Schedule.ToArray()) if (activity.EndTime == time) activity.End();
        foreach (var activity in Schedule.ToArray()) if (activity.StartTime == time) activity.Begin();
    }
}

/// <summary>One entry of the law schedule: it starts at <see cref="StartTime"/> and ends at <see cref="EndTime"/> (hhmm).</summary>
public abstract class LawActivity : Il2CppSystem.Object
{
    public int StartTime;
    public int EndTime;

    /// <summary>Starts the activity through its kind's own start member.</summary>
    internal abstract void Begin();

    /// <summary>Ends the activity: the officers it sent out go back to their station.</summary>
    internal abstract void End();
}

/// <summary>A scheduled foot patrol.</summary>
public class PatrolInstance : LawActivity
{
    public FootPatrolRoute Route;
    public int Members = 2;
    public PatrolGroup ActiveGroup;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPatrol()
    {
        if (Singleton<LawManager>.InstanceExists)
            ActiveGroup = Singleton<LawManager>.Instance.StartFootpatrol(Route, Members);
    }

    internal override void Begin() => StartPatrol();

    internal override void End()
    {
        if (ActiveGroup == null) return;
        foreach (var member in ActiveGroup.Members.ToArray())
        {
            if (member is not PoliceOfficer officer || officer == null) continue;
            if (officer.FootPatrolBehaviour != null) officer.FootPatrolBehaviour.Disable();
            PoliceStation.ReturnFromDuty(officer);
        }
        ActiveGroup.Members.Clear();
        ActiveGroup = null;
    }
}

/// <summary>A scheduled vehicle patrol.</summary>
public class VehiclePatrolInstance : LawActivity
{
    public VehiclePatrolRoute Route;
    public PoliceOfficer ActiveOfficer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPatrol()
    {
        if (Singleton<LawManager>.InstanceExists)
            ActiveOfficer = Singleton<LawManager>.Instance.StartVehiclePatrol(Route);
    }

    internal override void Begin() => StartPatrol();

    internal override void End()
    {
        if (ActiveOfficer == null) return;
        if (ActiveOfficer.VehiclePatrolBehaviour != null) ActiveOfficer.VehiclePatrolBehaviour.Disable();
        PoliceStation.ReturnFromDuty(ActiveOfficer);
        ActiveOfficer = null;
    }
}

/// <summary>A scheduled sentry post: officers from the closest station stand guard at its position.</summary>
public class SentryInstance : LawActivity
{
    public Vector3 Position;
    public int Members = 1;
    public System.Collections.Generic.List<PoliceOfficer> Officers = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartEntry()
    {
        var station = PoliceStation.GetClosestPoliceStation(Position);
        while (station != null && Officers.Count < Members)
        {
            var officer = station.PullOfficer();
            if (officer == null) break;
            Officers.Add(officer);
            officer.transform.position = Position;
            if (officer.SentryBehaviour != null) officer.SentryBehaviour.Enable();
        }
    }

    internal override void Begin() => StartEntry();

    internal override void End()
    {
        foreach (var officer in Officers)
        {
            if (officer == null) continue;
            if (officer.SentryBehaviour != null) officer.SentryBehaviour.Disable();
            PoliceStation.ReturnFromDuty(officer);
        }
        Officers.Clear();
    }
}

/// <summary>A scheduled checkpoint shift.</summary>
public class CheckpointInstance : LawActivity
{
    public CheckpointManager.ECheckpointLocation Location;
    public int Members = 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableCheckpoint()
    {
        if (NetworkSingleton<CheckpointManager>.InstanceExists)
            NetworkSingleton<CheckpointManager>.Instance.SetCheckpointEnabled(Location, true, Members);
    }

    internal override void Begin() => EnableCheckpoint();

    /// <summary>The shift is over: the checkpoint is switched off, which sends its officers back.</summary>
    internal override void End()
    {
        if (NetworkSingleton<CheckpointManager>.InstanceExists)
            NetworkSingleton<CheckpointManager>.Instance.SetCheckpointEnabled(Location, false, 0);
    }
}

/// <summary>
/// The night curfew, in force from <see cref="StartTime"/> until <see cref="EndTime"/> the next
/// morning (hhmm) by the game clock.
/// </summary>
public class CurfewManager : NetworkSingleton<CurfewManager>
{
    public int StartTime = 2100;
    public int EndTime = 600;

    public bool IsCurrentlyActive
    {
        get
        {
            var clock = GameTime.TimeManager.Instance;
            return clock != null && (clock.CurrentTime >= StartTime || clock.CurrentTime < EndTime);
        }
    }
}
