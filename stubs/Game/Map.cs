// Stand-in for the game's Il2CppScheduleOne.Map: police stations with their pool of officers on
// standby and their patrol cars.
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.Map;

/// <summary>
/// A police station. Officers on standby wait in <see cref="OfficerPool"/>; cars are deployed from
/// <see cref="Vehicles"/> and returned. An awake station lists itself in <see cref="PoliceStations"/>.
/// </summary>
public class PoliceStation : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<PoliceStation> PoliceStations { get; set; } = new();

    public Il2CppSystem.Collections.Generic.List<PoliceOfficer> OfficerPool = new();
    public Il2CppSystem.Collections.Generic.List<LandVehicle> Vehicles = new();
    public Il2CppSystem.Collections.Generic.List<LandVehicle> deployedVehicles = new();
    public int deployedVehicleCount;
    public Transform SpawnPoint;

    /// <summary>Officers this station sent after a player, until that pursuit ends.</summary>
    private readonly System.Collections.Generic.List<PoliceOfficer> _dispatched = new();

    public int AvailableVehicleCount => Vehicles.Count - deployedVehicleCount;

    private void Awake()
    {
        if (!PoliceStations.Contains(this)) PoliceStations.Add(this);
    }

    private void OnDestroy()
    {
        PoliceStations.Remove(this);
    }

    public static PoliceStation GetClosestPoliceStation(Vector3 point)
    {
        PoliceStation closest = null;
        var best = float.PositiveInfinity;
        foreach (var station in PoliceStations)
        {
            if (station == null) continue;
            var distance = Vector3.Distance(station.transform.position, point);
            if (distance >= best) continue;
            best = distance;
            closest = station;
        }
        return closest;
    }

    /// <summary>Takes the first officer off standby, or null when none waits.</summary>
    public PoliceOfficer PullOfficer()
    {
        if (OfficerPool.Count == 0) return null;
        var officer = OfficerPool[0];
        OfficerPool.RemoveAt(0);
        return officer;
    }

    public void ReturnOfficer(PoliceOfficer officer)
    {
        if (officer != null && !OfficerPool.Contains(officer)) OfficerPool.Add(officer);
    }

    /// <summary>
    /// An officer whose duty ended (a patrol, a post, a pursuit) leaves the car it was given, which
    /// goes back to its station, and goes back on standby at the station closest to it.
    /// </summary>
    internal static void ReturnFromDuty(PoliceOfficer officer)
    {
        if (officer == null) return;
        var car = officer.AssignedVehicle;
        if (car != null)
        {
            officer.ExitVehicle();
            officer._AssignedVehicle_k__BackingField = null;
            foreach (var station in PoliceStations)
                if (station != null && station.deployedVehicles.Contains(car)) station.ReturnVehicle(car);
        }
        GetClosestPoliceStation(officer.transform.position)?.ReturnOfficer(officer);
    }

    /// <summary>
    /// Sends <paramref name="requiredOfficers"/> officers from standby after the target player (in a
    /// car when asked and one is free); they start pursuing the player, until the pursuit ends (see
    /// <see cref="RecallOfficers"/>).
    /// </summary>
    public void Dispatch(int requiredOfficers, Player target, bool useVehicle)
    {
        var car = useVehicle ? DeployVehicle() : null;
        for (var i = 0; i < requiredOfficers; i++)
        {
            var officer = PullOfficer();
            if (officer == null) return;
            _dispatched.Add(officer);
            if (car != null)
            {
                officer._AssignedVehicle_k__BackingField = car;
                officer.EnterVehicle(car);
            }
            var pursuit = officer.PursuitBehaviour;
            if (pursuit == null) continue;
            pursuit.TargetPlayer = target;
            pursuit.Enable();
        }
    }

    /// <summary>The pursuit of <paramref name="target"/> is over: the officers sent after them stop and come back.</summary>
    internal void RecallOfficers(Player target)
    {
        foreach (var officer in _dispatched.ToArray())
        {
            var pursuit = officer != null ? officer.PursuitBehaviour : null;
            if (pursuit != null && pursuit.TargetPlayer != target) continue;
            _dispatched.Remove(officer);
            if (pursuit != null)
            {
                pursuit.TargetPlayer = null;
                pursuit.Disable();
            }
            ReturnFromDuty(officer);
        }
    }

    /// <summary>Sends out the first parked car, or null when every car is out.</summary>
    public LandVehicle DeployVehicle()
    {
        foreach (var vehicle in Vehicles)
        {
            if (vehicle == null || deployedVehicles.Contains(vehicle)) continue;
            deployedVehicles.Add(vehicle);
            deployedVehicleCount++;
            return vehicle;
        }
        return null;
    }

    public void ReturnVehicle(LandVehicle vehicle)
    {
        if (!deployedVehicles.Remove(vehicle)) return;
        deployedVehicleCount--;
        if (SpawnPoint != null) vehicle.transform.position = SpawnPoint.position;
    }
}
