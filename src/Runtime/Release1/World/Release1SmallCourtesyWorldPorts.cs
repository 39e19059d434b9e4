using OrganizedCrime.Model;
using System.Collections.Generic;

namespace OrganizedCrime.Runtime.Release1.World;

/// <summary>
/// A cash slot is addressed by a dead drop GUID together with a slot index within that drop.
/// </summary>
public interface IDeadDropCashSlotWorld {
    /// <summary>
    /// Amount is a change applied to the current balance, not the new total, so it may be negative.
    /// </summary>
    Release1SmallCourtesyWorldMutationStatus TryChangeDeadDropSlotCashBalance(string deadDropGuid, int slotIndex, float amount);
    /// <summary>
    /// The balance is only meaningful when the read status reports success.
    /// </summary>
    Release1SmallCourtesyWorldReadStatus TryReadDeadDropSlotCashBalance(string deadDropGuid, int slotIndex, out float balance);
}

public interface IGameTimeWorld {
    /// <summary>
    /// Total minutes is a single running count, so callers can compare two readings by subtracting
    /// them.
    /// </summary>
    Release1SmallCourtesyWorldReadStatus TryReadCanonicalTotalMinutes(out double totalMinutes);
    Release1SmallCourtesyWorldReadStatus TryReadContext(out Release1StoryHostContextSnapshot context);
}

public interface ILockdownWorld {
    /// <summary>
    /// Reason explains the result and may be filled on failure as well as on success.
    /// </summary>
    Release1SmallCourtesyWorldMutationStatus TryEngageLockdown(out string reason);
    Release1SmallCourtesyWorldMutationStatus TryReleaseLockdown(out string reason);
}

public interface IProductCatalogWorld {
    /// <summary>
    /// Every read returns a status, so a failed read is told apart from an empty list.
    /// </summary>
    Release1SmallCourtesyWorldReadStatus TryReadDeadDrops(out IReadOnlyList<Release1SmallCourtesyDropCandidate> drops);
    Release1SmallCourtesyWorldReadStatus TryReadPackaging(Release1SmallCourtesyPackageKind kind, out Release1SmallCourtesyPackagingCandidate packaging);
    Release1SmallCourtesyWorldReadStatus TryReadProducts(out IReadOnlyList<Release1SmallCourtesyProductCandidate> products);
}

public interface IProductionActivityWorld {
    Release1SmallCourtesyWorldReadStatus TryReadProductionActivity(out Release1ProductionActivitySnapshot activity);
}

/// <summary>
/// The player's cash on hand. Changes are signed amounts checked against a ceiling, and every
/// change is confirmed by a fresh read, so a wallet that moved for another reason is noticed.
/// </summary>
public interface IWalletWorld {
    Release1SmallCourtesyWorldReadStatus TryReadCashBalance(out float balance);
    /// <summary>
    /// SignedAmount is negative for a debit; a change past the maximum is rejected unapplied.
    /// </summary>
    Release1SmallCourtesyWorldMutationStatus TryDebitCashBalance(float signedAmount, int maximum);
    Release1SmallCourtesyWorldMutationStatus TryChangeCashBalance(float amount);
}

/// <summary>
/// The HQ hold room's closets as a world: the room snapshot, and the cash balance, removal lock
/// and signed cash change of one closet slot addressed by closet GUID and slot index.
/// </summary>
public interface IHoldRoomWorld {
    Release1SmallCourtesyWorldReadStatus TryReadHoldRoom(out Release1HoldRoomSnapshot room);
    Release1SmallCourtesyWorldReadStatus TryReadHoldRoomSlotCashBalance(string closetGuid, int slotIndex, out float balance);
    Release1SmallCourtesyWorldMutationStatus TrySetHoldRoomSlotLocked(string closetGuid, int slotIndex, bool locked);
    Release1SmallCourtesyWorldMutationStatus TryChangeHoldRoomSlotCashBalance(string closetGuid, int slotIndex, float amount);
}

/// <summary>
/// The clock and production reads a mission-scale feature needs together: the Chapter 3
/// checkpoints pick their property from production activity and pace themselves by game minutes.
/// </summary>
public interface IProductionActivityMissionWorld : IGameTimeWorld, IProductionActivityWorld {
}

/// <summary>
/// The dead-drop world a Release 1 delivery mission runs on: the same clock, catalog, slot,
/// staging and close reads as Chapter 3's deliveries.
/// </summary>
public interface IDeliveryMissionWorld : IChapter3DeliveryWorld {
}
