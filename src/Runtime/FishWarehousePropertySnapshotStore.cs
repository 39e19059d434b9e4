using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The typed copy of the warehouse's native property record captured at load, held until the
/// replay has put it back into the runtime property.
/// </summary>
public sealed class FishWarehousePropertySnapshotStore
{
    public IReadOnlyList<FishWarehouseNativePropertyObjectSnapshot> Objects { get; private set; } =
        Array.Empty<FishWarehouseNativePropertyObjectSnapshot>();

    public IReadOnlyList<FishWarehouseNativePropertyEmployeeSnapshot> Employees { get; private set; } =
        Array.Empty<FishWarehouseNativePropertyEmployeeSnapshot>();

    public bool HasSnapshot { get; private set; }

    /// <summary>
    /// Objects are kept in their load order, so the replay places them as the game did.
    /// </summary>
    public void Retain(
        IEnumerable<FishWarehouseNativePropertyObjectSnapshot> objects,
        IEnumerable<FishWarehouseNativePropertyEmployeeSnapshot> employees)
    {
        Objects = objects.OrderBy(item => item.LoadOrder).ToArray();
        Employees = employees.ToArray();
        HasSnapshot = true;
    }

    public void Clear()
    {
        Objects = Array.Empty<FishWarehouseNativePropertyObjectSnapshot>();
        Employees = Array.Empty<FishWarehouseNativePropertyEmployeeSnapshot>();
        HasSnapshot = false;
    }
}
