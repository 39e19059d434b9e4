using System;

namespace OrganizedCrime.Model;

/// <summary>
/// A pending pickup removal a demand keeps: the slot it left, its pre-removal quantity, the packages and
/// units removed. Null on a demand that has none.
/// </summary>
public sealed record Chapter3DemandPendingRemoval(
    int SlotIndex,
    int PreQuantity,
    int PackageCount,
    int Units)
{
    /// <summary>Throws when a recorded pending removal cannot belong to a real pickup.</summary>
    public void Validate()
    {
        // Slot indexes are zero-based; only negatives are rejected here, with no upper bound
        // checked.
        if (SlotIndex < 0)
        {
            throw new ArgumentException("Chapter 3 demand pending removal slot was invalid.",
                nameof(SlotIndex));
        }

        if (PreQuantity < 0)
        {
            throw new ArgumentException("Chapter 3 demand pending removal pre-quantity was negative.",
                nameof(PreQuantity));
        }

        // A pending removal records an actual take, so zero packages or zero units is rejected.
        if (PackageCount < 1)
        {
            throw new ArgumentException("Chapter 3 demand pending removal package count was invalid.",
                nameof(PackageCount));
        }

        if (Units < 1)
        {
            throw new ArgumentException("Chapter 3 demand pending removal units were invalid.",
                nameof(Units));
        }

        // Each package takes at least one unit from the slot, so more packages than the slot's
        // prior quantity cannot have come from it.
        if (PackageCount > PreQuantity)
        {
            throw new ArgumentException(
                "Chapter 3 demand pending removal took more packages than the slot held.",
                nameof(PackageCount));
        }
    }
}

/// <summary>
/// One Chapter 3 demand — a product and quantity the Family wants, a calendar window to meet it, and the
/// delivery/paid ledger. ProductId/ProductName/ProductType identify the chosen product family.
/// </summary>
public sealed record Chapter3ProductionDemand(
    string DemandId,
    string ProductId,
    string ProductName,
    Chapter3DemandProductType ProductType,
    int Quantity,
    int UnitValue,
    int IssueDay,
    int DueDay,
    int FreshCount,
    int Delivered,
    int PaidTotal,
    int LastTakeUnits,
    // accepted Family hand-overs
    int HandOverCount,
    double? HqDoorX,
    double? HqDoorY,
    double? HqDoorZ,
    Chapter3DemandPendingRemoval? PendingRemoval = null)
{
    /// <summary>
    /// Throws when a recorded demand cannot describe a real product and quantity; a broken id, product, or
    /// non-positive quantity can never be met, so it is rejected rather than carried into the ledger. The
    /// due day must fall after the issue day.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DemandId))
        {
            throw new ArgumentException("Chapter 3 demand id was invalid.", nameof(DemandId));
        }

        if (string.IsNullOrWhiteSpace(ProductId))
        {
            throw new ArgumentException("Chapter 3 demand product id was invalid.", nameof(ProductId));
        }

        // An empty product name passes; only null is rejected, unlike the id fields.
        if (ProductName is null)
        {
            throw new ArgumentException("Chapter 3 demand product name was missing.", nameof(ProductName));
        }

        // Enum.IsDefined catches integer values cast into the enum, for example from stored data,
        // that QuantityFor would throw on.
        if (!Enum.IsDefined(typeof(Chapter3DemandProductType), ProductType))
        {
            throw new ArgumentException(
                $"Chapter 3 demand product type was unknown: {(int)ProductType}.",
                nameof(ProductType));
        }

        if (Quantity < 1)
        {
            throw new ArgumentException("Chapter 3 demand quantity was invalid.", nameof(Quantity));
        }

        // A unit value of zero is allowed, unlike Quantity, which must be at least one.
        if (UnitValue < 0)
        {
            throw new ArgumentException("Chapter 3 demand unit value was negative.", nameof(UnitValue));
        }

        // Equal days are rejected too, so a demand always spans at least one day.
        if (DueDay <= IssueDay)
        {
            throw new ArgumentException("Chapter 3 demand due day was not after the issue day.", nameof(DueDay));
        }

        if (FreshCount < 0)
        {
            throw new ArgumentException("Chapter 3 demand fresh count was negative.", nameof(FreshCount));
        }

        // Delivered is capped at Quantity, so a demand can never be recorded as over-delivered.
        if (Delivered < 0 || Delivered > Quantity)
        {
            throw new ArgumentException("Chapter 3 demand delivered count was out of range.", nameof(Delivered));
        }

        if (PaidTotal < 0)
        {
            throw new ArgumentException("Chapter 3 demand paid total was negative.", nameof(PaidTotal));
        }

        if (LastTakeUnits < 0)
        {
            throw new ArgumentException("Chapter 3 demand last take was negative.", nameof(LastTakeUnits));
        }

        if (HandOverCount < 0)
        {
            throw new ArgumentException("Chapter 3 demand hand-over count was negative.", nameof(HandOverCount));
        }

        // a non-finite HQ door coordinate can never point the player somewhere real
        if (HqDoorX.HasValue && !double.IsFinite(HqDoorX.Value))
        {
            throw new ArgumentException("Chapter 3 demand HQ door position was invalid.", nameof(HqDoorX));
        }

        if (HqDoorY.HasValue && !double.IsFinite(HqDoorY.Value))
        {
            throw new ArgumentException("Chapter 3 demand HQ door position was invalid.", nameof(HqDoorY));
        }

        if (HqDoorZ.HasValue && !double.IsFinite(HqDoorZ.Value))
        {
            throw new ArgumentException("Chapter 3 demand HQ door position was invalid.", nameof(HqDoorZ));
        }

        // A missing pending removal is valid; a present one must pass its own checks too.
        PendingRemoval?.Validate();
    }
}
