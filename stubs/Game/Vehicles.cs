// Stand-in for the game's Il2CppScheduleOne.Vehicles: land vehicles, their NPC occupants and the
// driving agent.
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles;

/// <summary>A car. NPCs inside are listed in <see cref="OccupantNPCs"/>.</summary>
public class LandVehicle : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<NPC> OccupantNPCs = new();
    public VehicleAgent Agent;

    /// <summary>The van's cargo space; a delivery van carries its goods here.</summary>
    public Storage.StorageEntity Storage;

    public void AddNPCOccupant(NPC npc)
    {
        if (npc != null && !OccupantNPCs.Contains(npc)) OccupantNPCs.Add(npc);
    }

    public void RemoveNPCOccupant(NPC npc)
    {
        OccupantNPCs.Remove(npc);
        if (npc != null && npc.CurrentVehicle == this) npc.CurrentVehicle = null;
    }
}

/// <summary>The car's self-driving: a destination and whether it is driving there.</summary>
public class VehicleAgent : MonoBehaviour
{
    public bool IsNavigating;
    public Vector3 Destination;

    public void Navigate(Vector3 destination)
    {
        Destination = destination;
        IsNavigating = true;
    }

    public void StopNavigating() => IsNavigating = false;
}
