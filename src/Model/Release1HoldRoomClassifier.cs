/*
 * Decides whether a ready hold room has the consignment in exactly one closet slot. Classify first
 * rejects a null, unready or wrongly sized room. It then counts exact fingerprint matches across
 * all closets and flags any closet holding a same-product, same-packaging packaged stack of
 * another quantity, using IsStackedAmbiguity.
 */
namespace OrganizedCrime.Model;

/// <summary>
/// Classifies whether exactly one closet of a ready hold room holds the consignment.
/// Several matches, or a packaged stack of the same product and packaging with a
/// different quantity, are ambiguous.
/// </summary>
public static class Release1HoldRoomClassifier
{
    public static Release1HoldObservation Classify(
        Release1HoldRoomSnapshot? room,
        Release1ConsignmentFingerprint fingerprint,
        int expectedClosetCount,
        out string? holdingClosetGuid)
    {
        ArgumentNullException.ThrowIfNull(fingerprint);
        holdingClosetGuid = null;
        if (room is null || room.Readiness != Release1HoldRoomReadiness.Ready
            || room.Closets.Count != expectedClosetCount)
        {
            return Release1HoldObservation.RoomNotReady;
        }

        var exactMatchSlotCount = 0;
        var ambiguousClosetSeen = false;
        string? singleMatchingClosetGuid = null;
        foreach (var closet in room.Closets.OrderBy(candidate => candidate.ClosetGuid, StringComparer.Ordinal))
        {
            var matches = closet.Slots.Count(fingerprint.Matches);
            if (matches > 0)
            {
                exactMatchSlotCount += matches;
                // ??= keeps the first closet with a match, but it is returned only when the total
                // count is one.
                singleMatchingClosetGuid ??= closet.ClosetGuid;
            }

            var incompatibleStack = closet.Slots.Any(slot => IsStackedAmbiguity(fingerprint, slot));
            if (incompatibleStack)
            {
                ambiguousClosetSeen = true;
            }
        }

        // Ambiguity outranks a single match, so one exact slot plus a differently sized packaged
        // stack of the same product still yields Ambiguous rather than Held.
        if (ambiguousClosetSeen || exactMatchSlotCount > 1)
        {
            return Release1HoldObservation.Ambiguous;
        }

        if (exactMatchSlotCount == 0)
        {
            return Release1HoldObservation.Missing;
        }

        holdingClosetGuid = singleMatchingClosetGuid;
        return Release1HoldObservation.Held;
    }

    /// <summary>
    /// A null slot never counts as ambiguous, and the ID checks are ordinal, so IDs differing only
    /// in case do not match.
    /// </summary>
    private static bool IsStackedAmbiguity(Release1ConsignmentFingerprint fingerprint, Release1SmallCourtesySlotSnapshot slot)
    {
        return slot is not null
            && slot.IsPackaged
            && slot.Quantity != fingerprint.Quantity
            && string.Equals(slot.ProductId, fingerprint.ProductId, StringComparison.Ordinal)
            && string.Equals(slot.PackagingId, fingerprint.PackagingId, StringComparison.Ordinal);
    }
}
