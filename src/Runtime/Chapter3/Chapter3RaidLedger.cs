using System;
using System.Collections.Generic;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Chapter3;

// One claimed inventory slot as the total accountant sees it: the live quantity, an item
// fingerprint and an optional plan fingerprint. The fingerprint matches slots by item
// identity, so a slot is found in a store holding other items and empty slots.
internal sealed record Chapter3RaidSlotRead(
    int Quantity,
    string? Fingerprint,
    string? PlanFingerprint = null);

// The one shared deduct formula for a claimed package: subtract the verified count from the
// current native quantity and resynchronize the same slot from the resulting native count.
// It mutates nothing when the native entity already cannot cover the count.
internal static class Chapter3RaidNativeQuantity
{
    /// <summary>
    /// Take does nothing for a count below one or when the native quantity cannot cover it.
    /// </summary>
    internal static void Take(
        int packages,
        Func<int> nativeQuantity,
        Action<int, bool> changeQuantity,
        Action<int> synchronize,
        Action markChanged)
    {
        if (packages < 1 || nativeQuantity() < packages)
        {
            return;
        }

        // markChanged runs before and after the change, and the second call sits in finally so it
        // still runs if the change or the resync throws.
        markChanged();
        try
        {
            changeQuantity(-packages, true);
            // The slot is resynced from a fresh native read rather than old minus packages, so it
            // follows whatever the native side actually kept.
            synchronize(nativeQuantity());
        }
        finally
        {
            markChanged();
        }
    }
}

// The pure storage-quantity half of the total accountant: the checked sum of the fingerprint
// matching slots over an injected per-slot read source. Empty slots fall away because no
// verified item fingerprint matches them; a negative quantity or a populated slot without a
// fingerprint fails the whole sum rather than guessing.
internal static class Chapter3RaidStorageQuantity
{
    internal static bool TrySum(
        int slotCount,
        Func<int, Chapter3RaidSlotRead> readSlot,
        string fingerprint,
        out long quantity)
    {
        quantity = 0;
        if (slotCount < 1 || string.IsNullOrWhiteSpace(fingerprint))
        {
            return false;
        }

        try
        {
            long sum = 0;
            for (int slot = 0; slot < slotCount; slot++)
            {
                Chapter3RaidSlotRead? read = readSlot(slot);
                // An empty slot may have a null fingerprint; a populated one without it fails the
                // sum, since it could be the item.
                if (read is null || read.Quantity < 0
                    || (read.Quantity > 0 && string.IsNullOrWhiteSpace(read.Fingerprint)))
                {
                    return false;
                }

                if (read.Fingerprint == fingerprint)
                {
                    // checked turns overflow into an exception, which the catch turns into false.
                    // For example, slots of 5, 0 and 7 that match give a sum of 12.
                    sum = checked(sum + read.Quantity);
                }
            }

            quantity = sum;
            return true;
        }
        catch
        {
            // An exception from the read source also fails the sum, and quantity stays 0.
            return false;
        }
    }
}

// One raid trigger's typed input: the gates the raid selection needs.
internal sealed record Chapter3RaidInput(
    bool IsHost,
    double? Minutes,
    LocalPressureTier? Tier,
    bool? Protected,
    bool? ArrestTransition);

// The live Chapter 3 raid world: whether this process is the host, and the raid sites read
// under the given exclusions.
internal interface IChapter3RaidWorld
{
    bool IsHost { get; }

    IReadOnlyList<Chapter3RaidSite> Read(Chapter3RaidExclusions exclusions);

    // Drops any session-bound state; the default does nothing.
    public void Reset()
    {
    }
}
