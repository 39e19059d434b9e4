namespace OrganizedCrime.Model;

/// <summary>
/// Exact-one classifier: consignment definite iff exactly one slot in the
/// small-courtesy inventory matches <see cref="Release1ConsignmentFingerprint"/>
/// and every other slot is empty. Zero length, several matches, or other
/// occupied slots never yield an exact-one result.
/// </summary>
public static class Release1ConsignmentClassifier
{
    /// <summary>
    /// Classifies a slot inventory snapshot against a consignment fingerprint.
    /// </summary>
    public static Release1ContainerObservation Classify(
        IReadOnlyList<Release1SmallCourtesySlotSnapshot> slots,
        Release1ConsignmentFingerprint fingerprint,
        out int matchedSlotIndex)
    {
        ArgumentNullException.ThrowIfNull(fingerprint);
        matchedSlotIndex = -1;
        // A null list counts as zero length, never as Empty.
        if (slots is null || slots.Count == 0)
        {
            return Release1ContainerObservation.ZeroLength;
        }
        var matches = slots.Where(fingerprint.Matches).ToArray();
        // Several matches are reported before contamination, so other slots are not inspected in
        // that case.
        if (matches.Length > 1)
        {
            return Release1ContainerObservation.Several;
        }
        if (matches.Length == 1)
        {
            var only = matches[0];
            // Any missing or additional occupied-but-non-matching slot is contamination.
            var extraOccupied = !slots.All(slot => slot is not null && (slot.SlotIndex == only.SlotIndex || slot.Quantity == 0));
            if (extraOccupied)
            {
                return Release1ContainerObservation.Contaminated;
            }
            // matchedSlotIndex stays -1 on every other outcome.
            matchedSlotIndex = only.SlotIndex;
            return Release1ContainerObservation.ExactlyOne;
        }
        // Any missing or occupied slot that did not match is contamination, not an empty state.
        var allEmpty = slots.All(slot => slot is not null && slot.Quantity == 0);
        if (!allEmpty)
        {
            return Release1ContainerObservation.Contaminated;
        }
        return Release1ContainerObservation.Empty;
    }

    /// <summary>Counts slots matching the fingerprint; returns the single match when there is exactly one.</summary>
    public static int CountMatches(
        IReadOnlyList<Release1SmallCourtesySlotSnapshot> slots,
        Release1ConsignmentFingerprint fingerprint,
        out Release1SmallCourtesySlotSnapshot? single)
    {
        // Unlike Classify, a null list gives 0 rather than ZeroLength, and other occupied slots
        // are not checked.
        ArgumentNullException.ThrowIfNull(fingerprint);
        single = null;
        if (slots is null)
        {
            return 0;
        }
        var matches = slots.Where(fingerprint.Matches).ToArray();
        if (matches.Length == 1)
        {
            single = matches[0];
        }
        return matches.Length;
    }

    /// <summary>
    /// Same counting as CountMatches, but through MatchesIdentity; single is set only when the
    /// count is exactly 1.
    /// </summary>
    public static int CountIdentityMatches(
        IReadOnlyList<Release1SmallCourtesySlotSnapshot> slots,
        Release1ConsignmentFingerprint fingerprint,
        out Release1SmallCourtesySlotSnapshot? single)
    {
        ArgumentNullException.ThrowIfNull(fingerprint);
        single = null;
        if (slots is null)
        {
            return 0;
        }

        var matches = slots.Where(fingerprint.MatchesIdentity).ToArray();
        if (matches.Length == 1)
        {
            single = matches[0];
        }
        return matches.Length;
    }
}
