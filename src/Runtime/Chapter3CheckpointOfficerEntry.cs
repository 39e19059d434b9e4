namespace OrganizedCrime.Runtime;

/// <summary>
/// One squad roster handle as the ledger sees it at one sampling instant: the handle, its bind
/// state, the behaviour that is driving it, and the distance to the player.
/// </summary>
/// <param name="RosterHandle">The ledger's index into the squad roster.</param>
/// <param name="BindState">The handle's bind state.</param>
/// <param name="ActiveBehaviour">The behaviour driving the NPC right now.</param>
/// <param name="DistanceM">Metres to the player; null when not available.</param>
public sealed record Chapter3CheckpointOfficerEntry(
    int RosterHandle,
    Chapter3BindState BindState,
    string ActiveBehaviour,
    double? DistanceM);
