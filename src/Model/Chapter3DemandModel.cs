using System;
using System.Collections.Generic;

namespace OrganizedCrime.Model;

public sealed record Chapter3DemandSlotTake(int SlotIndex, int Packages, int Units);

public static class Chapter3DemandHandover
{
    /// <summary>
    /// Plans how many bricks to lift out of conforming locker slots for a
    /// demand, walking <paramref name="slots"/> in the order given.
    /// Whole packages only — a 20-brick slot going into a 15-brick demand
    /// stays put.
    /// </summary>
    public static IReadOnlyList<Chapter3DemandSlotTake> PlanTakes(
        IReadOnlyList<Chapter3DemandLockerSlot>? slots,
        string demandedProductId,
        int maxUnits)
    {
        var takes = new List<Chapter3DemandSlotTake>();
        // Null slots, a blank product id or a non-positive cap yield an empty plan, never null.
        if (slots is null || string.IsNullOrWhiteSpace(demandedProductId) || maxUnits < 1)
            return takes;

        var remaining = maxUnits;
        foreach (var slot in slots)
        {
            if (remaining < 1) break;
            if (slot is null || slot.Quantity < 1 || slot.UnitsPerPackage < 1) continue;
            // Product ids must match exactly, case included.
            if (!string.Equals(slot.ProductId, demandedProductId, StringComparison.Ordinal)) continue;

            // Integer division rounds down to whole packages and the slot's stock caps the count,
            // e.g. 25 remaining at 10 per package with 2 in stock takes 2 packages, 20 units.
            var packages = Math.Min(slot.Quantity, remaining / slot.UnitsPerPackage);
            // A slot whose package exceeds what remains is skipped, not split, yet later slots
            // with smaller packages still get a chance.
            if (packages < 1) continue;

            takes.Add(new Chapter3DemandSlotTake(slot.SlotIndex, packages, packages * slot.UnitsPerPackage));
            remaining -= packages * slot.UnitsPerPackage;
        }

        return takes;
    }
}
