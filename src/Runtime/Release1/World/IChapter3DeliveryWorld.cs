using System;
using System.Collections.Generic;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Release1.World;

/// <summary>
/// The dead-drop side of the world that Chapter 3's delivery, recovery and storage runs drive:
/// the same clock and catalog reads as Release 1, plus slot reads, staging, removal, slot locks
/// and a close notification for one drop. Every call returns a status so an unreadable or
/// ambiguous world holds a job instead of failing or paying it.
/// </summary>
public interface IChapter3DeliveryWorld : IGameTimeWorld, IProductCatalogWorld
{
    /// <summary>Applied means the slots were read; any other status leaves them unknown.</summary>
    Release1SmallCourtesyWorldMutationStatus TryReadDeadDropSlots(
        string deadDropGuid,
        out IReadOnlyList<Release1SmallCourtesySlotSnapshot> slots);

    Release1SmallCourtesyWorldMutationStatus TryInsertPackagedProduct(
        string deadDropGuid,
        int slotIndex,
        string productId,
        string packagingId,
        int quantity,
        out string message);

    /// <summary>Delta is signed: a negative value removes items from the slot.</summary>
    Release1SmallCourtesyWorldMutationStatus TryChangeSlotQuantity(string deadDropGuid, int slotIndex, int delta);

    Release1SmallCourtesyWorldMutationStatus TrySetSlotLocked(string deadDropGuid, int slotIndex, bool locked);

    /// <summary>
    /// Calls onClosed with the drop's GUID each time the player closes it, until the returned
    /// subscription is disposed.
    /// </summary>
    Release1SmallCourtesyWorldMutationStatus TrySubscribeDeadDropClosed(
        string deadDropGuid,
        Action<string> onClosed,
        out IRelease1SmallCourtesyDropSubscription subscription);
}
