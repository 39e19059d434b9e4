/*
 * Holds the recorded result of a finished demand, with a check of its fields, and one locker
 * slot's contents including packaging.
 */
using System;

namespace OrganizedCrime.Model;

// The outcome of one finished demand: LeftUnits is the shortfall still owed, Amount the recorded count.
public sealed record Chapter3DemandOutcome(string DemandId, string ProductName, int LeftUnits, int Amount, bool Completed)
{
    /// <summary>
    /// Throws ArgumentException at the first failed check, in the order shown; Completed is never
    /// checked, and zero counts pass.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DemandId))
        {
            throw new ArgumentException("Chapter 3 demand outcome id was invalid.", nameof(DemandId));
        }

        // Only null is rejected here, so an empty or blank product name passes, unlike DemandId.
        if (ProductName == null)
        {
            throw new ArgumentException("Chapter 3 demand outcome product name was missing.", nameof(ProductName));
        }

        if (LeftUnits < 0)
        {
            throw new ArgumentException("Chapter 3 demand outcome shortfall was negative.", nameof(LeftUnits));
        }

        if (Amount < 0)
        {
            throw new ArgumentException("Chapter 3 demand outcome amount was negative.", nameof(Amount));
        }
    }
}

public sealed record Chapter3DemandLockerSlot(
    int SlotIndex,
    string ProductId,
    int Quantity,
    bool IsPackaged,
    string PackagingId,
    int UnitsPerPackage);
