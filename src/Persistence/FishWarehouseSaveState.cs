namespace OrganizedCrime.Persistence;

/// <summary>
/// What the warehouse sidecar keeps for a save: whether the player owns the Fish Warehouse, and how
/// far the replay of its captured native property had come when the sidecar was last written.
/// </summary>
public sealed record FishWarehouseSaveState(bool Owned)
{
    public FishWarehouseReplayPhase ReplayCheckpoint { get; init; } = FishWarehouseReplayPhase.Inactive;

    /// <summary>
    /// The state of a save that never bought the warehouse, written when no runtime exists.
    /// </summary>
    public static FishWarehouseSaveState UnownedState() => new(false);
}
