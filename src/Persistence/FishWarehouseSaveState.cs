namespace OrganizedCrime.Persistence;

/// <summary>
/// What the warehouse sidecar keeps for a save: whether the player owns the Fish Warehouse.
/// </summary>
public sealed record FishWarehouseSaveState(bool Owned)
{
    /// <summary>
    /// The state of a save that never bought the warehouse, written when no runtime exists.
    /// </summary>
    public static FishWarehouseSaveState UnownedState() => new(false);
}
