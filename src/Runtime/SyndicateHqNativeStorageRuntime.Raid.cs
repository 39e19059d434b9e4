using OrganizedCrime.Runtime.Chapter3;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The HQ closets as the raid world reads them: one slot at a time, in the raid ledger's form.
/// </summary>
public sealed partial class SyndicateHqNativeStorageRuntime : IChapter3RaidHqSlotReader
{
    bool IChapter3RaidHqSlotReader.TryReadRaidSlot(string closetGuid, int slotIndex, out Chapter3RaidSlotRead? read)
    {
        read = null;
        return TryResolveSlot(closetGuid, slotIndex, out var slot) && TryReadRaidSlot(slot, out read);
    }

    /// <summary>
    /// The raid ledger's HQ slot form: "id|packaging|units per package|value=..." (the unit price in
    /// round-trip invariant form, as the raid world's HQ read plans the take), with an empty
    /// slot reading as success without a fingerprint and any other item as "non-product". An
    /// unresolvable packaging fails the read rather than guessing one unit.
    /// </summary>
    private static bool TryReadRaidSlot(Il2CppScheduleOne.ItemFramework.ItemSlot slot, out Chapter3RaidSlotRead? read)
    {
        read = null;
        var quantity = slot.Quantity;
        if (quantity == 0)
        {
            read = new Chapter3RaidSlotRead(0, null, null);
            return true;
        }

        var item = slot.ItemInstance;
        if (quantity < 0 || item is null)
        {
            return false;
        }

        if (item.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>() is not { } product)
        {
            read = new Chapter3RaidSlotRead(quantity, "non-product", "non-product");
            return true;
        }

        var id = product.Definition?.ID;
        var packagingId = SyndicateHqNativeStorageBoundary.PackagingId(product) ?? "none";
        var units = 1;
        if (packagingId != "none")
        {
            var packaging = Il2CppScheduleOne.Registry.GetItem(packagingId)
                ?.TryCast<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>();
            if (packaging is null || packaging.Quantity < 1)
            {
                return false;
            }

            units = packaging.Quantity;
        }

        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        var value = SyndicateHqNativeStorageBoundary.MonetaryValue(product).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        var fingerprint = $"{id}|{packagingId}|{units}|value={value}";
        read = new Chapter3RaidSlotRead(quantity, fingerprint, fingerprint);
        return true;
    }
}

