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

// The seizure half of the raid world: slot reads, removal locks and the package take the raid
// feature drives one claimed slot at a time. Restoration gates everything, so a world that is not
// back from a load refuses rather than seizing from a half-read store.
internal interface IChapter3RaidSeizureWorld
{
    bool IsRestored(string siteCode);

    bool TryReadSlot(string code, Chapter3RaidSlotIdentity id, out Chapter3RaidSlotRead? read);

    bool TryLock(string code, Chapter3RaidSlotIdentity id);

    void Unlock(string code, Chapter3RaidSlotIdentity id);

    // True when the take was issued; the caller re-reads the slot to learn what was removed.
    bool Take(string code, Chapter3RaidSlotIdentity id, int packages);
}

// The total accountant's storage-wide read: the summed quantity of one item fingerprint in one
// storage of a site.
internal interface IChapter3RaidStorageReader
{
    bool TryReadStorageQuantity(string code, Guid guid, string fingerprint, out long quantity);
}

// A raid world that can serve the per-frame preview from a cached scan at the given game time.
internal interface IChapter3RaidPollingWorld
{
    IReadOnlyList<Chapter3RaidSite> ReadForPoll(Chapter3RaidExclusions exclusions, double? minutes);
}

// A raid world with session state to drop before a save is loaded.
internal interface IChapter3RaidLoadWorld
{
    void OnPreLoad();
}

// Implemented by the HQ storage runtime: one HQ closet slot as the raid accountant reads it.
internal interface IChapter3RaidHqSlotReader
{
    bool TryReadRaidSlot(string storageGuid, int slotIndex, out Chapter3RaidSlotRead? read);
}
