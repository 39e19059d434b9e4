namespace OrganizedCrime.Runtime;

/// <summary>
/// The native Fish Warehouse property as the runtime service, Chapter 3 and the owner QA reach
/// it. It is also the lamp QA target, so the runtime service takes it in both roles.
/// </summary>
public interface IFishWarehousePropertyHost : IFishWarehouseLightingOwnerQa
{
    bool IsSpawned { get; }

    /// <summary>
    /// The native property while it is taken over, for the replay to load into.
    /// </summary>
    Il2CppScheduleOne.Property.Property? NativeProperty { get; }

    /// <summary>
    /// Takes the native property over for the player, with its spawns, employee points and
    /// lighting; a failure leaves nothing half-attached.
    /// </summary>
    bool TrySpawn(out string reason);

    bool TryUnload(out string reason);

    /// <summary>
    /// Deliveries to the warehouse dock are held until the property exists to receive them.
    /// </summary>
    bool CanRestoreDeliveries { get; }

    bool TryPlaceEmployeeHome();

    IFishWarehouseEmployeeCapacitySource? EmployeeCapacitySource { set; }

    bool IsEmployeeInfrastructureReady { get; }

    bool TrySetEmployeeCapacity(int capacity);

    bool TryMoveIdlePointsToPlayer(out string report);

    bool TryReadEmployeeCapacity(out int capacity, out int idlePointCount);

    bool TryReadPlayerSpawns(out FishWarehousePlayerSpawnQaSnapshot snapshot);

    bool TryMovePlayerSpawnToPlayer(bool exterior, out string report);

    void EnsureManagementWorldspaceUiContainerForOpenCanvas();
}
