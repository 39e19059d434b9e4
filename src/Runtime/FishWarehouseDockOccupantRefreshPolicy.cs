namespace OrganizedCrime.Runtime;

/// <summary>
/// Decides whether clearing the occupant of a Fish Warehouse dock is suppressed.
/// </summary>
internal static class FishWarehouseDockOccupantRefreshPolicy
{
    /// <summary>
    /// Suppressed only when all three flags hold; any single false flag lets the occupant be
    /// cleared.
    /// </summary>
    public static bool ShouldSuppressOccupantClear(
        bool isFishWarehouseDock,
        bool hasDynamicOccupant,
        bool hasOutputItems)
        => isFishWarehouseDock && hasDynamicOccupant && hasOutputItems;
}
