/*
 * Wraps two caller-supplied readers so that Fish Warehouse employee capacity lookups never throw.
 * A failing tier read falls back to the Tier 1 capacity, and a failing pending-count read gives 0.
 */
using System;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Employee capacity source for the Fish Warehouse behavior.
/// </summary>
public sealed class FishWarehouseEmployeeCapacitySource : IFishWarehouseEmployeeCapacitySource
{
    private readonly Func<int> _readTierCapacity;
    private readonly Func<int> _readPendingEmployeeCount;

    /// <summary>
    /// Both delegates are required, so a null one fails here at construction rather than at the
    /// first read.
    /// </summary>
    public FishWarehouseEmployeeCapacitySource(Func<int> readTierCapacity, Func<int> readPendingEmployeeCount)
    {
        _readTierCapacity = readTierCapacity ?? throw new ArgumentNullException(nameof(readTierCapacity));
        _readPendingEmployeeCount = readPendingEmployeeCount ?? throw new ArgumentNullException(nameof(readPendingEmployeeCount));
    }

    public int ReadTierCapacity()
    {
        try
        {
            return _readTierCapacity();
        }
        catch
        {
            return OrganizedCrime.Model.Chapter3WarehouseCapacityTiers.Tier1Capacity;
        }
    }

    public int ReadPendingEmployeeCount()
    {
        try
        {
            // A negative result is clamped, so -3 becomes 0, and callers can use the value
            // directly as a count.
            return Math.Max(0, _readPendingEmployeeCount());
        }
        catch
        {
            return 0;
        }
    }
}
