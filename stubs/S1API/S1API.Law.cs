// Stand-in for S1API's law namespace (S1API.Law): checkpoints, curfew, wanted level, the patrol route
// wrapper and the player's crime data, over the game's law objects (Il2CppScheduleOne.Law
// CheckpointManager and CurfewManager, the RoadCheckpoints, the patrol route components and the
// player's crime data).
//
// CheckpointLocation names match the game's ECheckpointLocation names; a location is handed to
// the game by its name. The route wrapper (one for foot and vehicle routes) keeps the game route in
// the non-public field S1Route, which the mod reads by reflection. No PatrolGroup here: the mod's
// bare PatrolGroup is the game's.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using GameCheckpointManager = Il2CppScheduleOne.Law.CheckpointManager;
using GameCrimeData = Il2CppScheduleOne.PlayerScripts.PlayerCrimeData;
using GameCurfewManager = Il2CppScheduleOne.Law.CurfewManager;
using GameFootRoute = Il2CppScheduleOne.NPCs.Behaviour.FootPatrolRoute;
using GameLocation = Il2CppScheduleOne.Law.CheckpointManager.ECheckpointLocation;
using GamePursuitLevel = Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel;
using GameVehicleRoute = Il2CppScheduleOne.NPCs.Behaviour.VehiclePatrolRoute;
using RoadCheckpoint = Il2CppScheduleOne.Police.RoadCheckpoint;

namespace S1API.Law;

/// <summary>The game's road checkpoints.</summary>
public enum CheckpointLocation
{
    Western,
    Docks,
    NorthResidential,
    EastResidential,
    HighwayCheckpoint,
    RavenCreekCheckpoint,
    NorthtownCheckpoint,
    Fishbridge,
}

/// <summary>How hard the police are after the player; the numbers are the game's levels.</summary>
public enum PursuitLevel
{
    None = 0,
    Investigating = 1,
    Arresting = 2,
    NonLethal = 3,
    Lethal = 4,
}

/// <summary>Where a checkpoint stands.</summary>
public class CheckpointInfo
{
    internal CheckpointInfo(CheckpointLocation location, Vector3 position)
    {
        Location = location;
        Position = position;
    }

    public CheckpointLocation Location { get; }

    public Vector3 Position { get; }
}

/// <summary>Switches and reads the game's road checkpoints.</summary>
public static class CheckpointManager
{
    /// <summary>Switches every checkpoint off, through the game's SetCheckpointEnabled.</summary>
    public static void DisableAllCheckpoints()
    {
        foreach (CheckpointLocation location in Enum.GetValues<CheckpointLocation>())
        {
            if (TryGetCheckpoint(location, out _))
            {
                SetCheckpointEnabled(location, false, 0);
            }
        }
    }

    /// <summary>True when the game checkpoint at that location is in its Enabled state.</summary>
    public static bool IsCheckpointEnabled(CheckpointLocation location) =>
        TryGetCheckpoint(location, out var checkpoint)
        && checkpoint.ActivationState == RoadCheckpoint.ECheckpointState.Enabled;

    /// <summary>Asks the game to switch the checkpoint, manned by that many officers when on.</summary>
    public static void SetCheckpointEnabled(CheckpointLocation location, bool enabled, int officers) =>
        Manager.SetCheckpointEnabled(ToGame(location), enabled, officers);

    /// <summary>The checkpoint's location and position; throws when the game has none there.</summary>
    public static CheckpointInfo GetCheckpointInfo(CheckpointLocation location)
    {
        if (!TryGetCheckpoint(location, out var checkpoint))
        {
            throw new InvalidOperationException($"The game has no checkpoint at {location}.");
        }

        return new CheckpointInfo(location, checkpoint.transform.position);
    }

    private static GameCheckpointManager Manager =>
        GameCheckpointManager.Instance ?? throw new InvalidOperationException("The game's checkpoint manager is not loaded.");

    private static GameLocation ToGame(CheckpointLocation location) =>
        Enum.TryParse(location.ToString(), out GameLocation native)
            ? native
            : throw new ArgumentException($"The game has no checkpoint location {location}.", nameof(location));

    private static bool TryGetCheckpoint(CheckpointLocation location, out RoadCheckpoint checkpoint)
    {
        checkpoint = null!;
        if (!Enum.TryParse(location.ToString(), out GameLocation native) || GameCheckpointManager.Instance == null)
        {
            return false;
        }

        checkpoint = GameCheckpointManager.Instance.GetCheckpoint(native);
        return checkpoint != null;
    }
}

/// <summary>The game's curfew.</summary>
public static class CurfewManager
{
    /// <summary>Whether the curfew is in force now; false when the game has no curfew manager.</summary>
    public static bool IsCurrentlyActive => GameCurfewManager.Instance != null && GameCurfewManager.Instance.IsCurrentlyActive;
}

/// <summary>Wanted level and patrol routes.</summary>
public static class LawManager
{
    /// <summary>Puts the player at that pursuit level in the game's crime data.</summary>
    public static void SetWantedLevel(Entities.Player player, PursuitLevel level)
    {
        ArgumentNullException.ThrowIfNull(player);
        var crimeData = player.S1Player.CrimeData
            ?? throw new InvalidOperationException("The player has no crime data.");
        crimeData.SetPursuitLevel((GamePursuitLevel)(int)level);
    }

    /// <summary>Every foot patrol route in the scene, active or not.</summary>
    public static PatrolRoute[] GetAllFootPatrolRoutes() =>
        UnityEngine.Object.FindObjectsOfType<GameFootRoute>(true).Select(route => new PatrolRoute(route, route.RouteName, route.Waypoints)).ToArray();

    /// <summary>Every vehicle patrol route in the scene, active or not.</summary>
    public static PatrolRoute[] GetAllVehiclePatrolRoutes() =>
        UnityEngine.Object.FindObjectsOfType<GameVehicleRoute>(true).Select(route => new PatrolRoute(route, route.RouteName, route.Waypoints)).ToArray();
}

/// <summary>A patrol route, on foot or by car: a name and waypoints.</summary>
public sealed class PatrolRoute
{
    // Read by the mod through reflection under this exact name: the game's foot or vehicle route.
    private readonly Component S1Route;
    private readonly Il2CppReferenceArray<Transform> _waypoints;

    internal PatrolRoute(Component route, string routeName, Il2CppReferenceArray<Transform> waypoints)
    {
        S1Route = route;
        RouteName = routeName;
        _waypoints = waypoints;
    }

    public string RouteName { get; }

    public int WaypointCount => _waypoints?.Length ?? 0;

    public Vector3 GetWaypointPosition(int index) => _waypoints[index].position;
}

/// <summary>The player's standing with the police: the game's crime data, wrapped.</summary>
public class PlayerCrimeData
{
    private readonly GameCrimeData _crimeData;

    internal PlayerCrimeData(GameCrimeData crimeData)
    {
        _crimeData = crimeData;
    }

    public PursuitLevel CurrentPursuitLevel => (PursuitLevel)(int)_crimeData.CurrentPursuitLevel;

    /// <summary>Seconds since the police last saw the player.</summary>
    public float TimeSinceSighted => _crimeData.TimeSinceSighted;

    /// <summary>How long the police search before giving up, in seconds.</summary>
    public float GetSearchTime() => _crimeData.GetSearchTime();
}
