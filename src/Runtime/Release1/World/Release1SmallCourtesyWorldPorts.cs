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
