/*
 * Judges one frame of drop slots against a frozen delivery. It returns either a completion naming
 * the single slot or a hold with a reason and readable detail. Classify builds a fingerprint from
 * the product, packaging and brick count and counts the slots that match it. It then falls through
 * weaker and weaker checks, so the most specific hold reason wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model
{
    public abstract record Chapter3DeliveryVerdict;

    public sealed record Chapter3DeliveryComplete(int SlotIndex) : Chapter3DeliveryVerdict;

    public sealed record Chapter3DeliveryHold(
        Chapter3DeliveryHoldReason Reason,
        string Detail) : Chapter3DeliveryVerdict;

    /// <summary>
    ///     Arbiter for an armed delivery's watch. Reads one frame of
    ///     drop slots against the delivery's frozen fingerprint: the whole
    ///     delivery must sit in exactly one slot.
    /// </summary>
    public static class Chapter3DeadDropDeliveryClassifier
    {
        public static Chapter3DeliveryVerdict Classify(
            IReadOnlyList<Release1SmallCourtesySlotSnapshot>? slots,
            string productId,
            string packagingId,
            int brickCount)
        {
            // A null or empty list means the drop has not reported yet, so it is held rather than
            // treated as an empty drop.
            if (slots is null || slots.Count == 0)
            {
                return new Chapter3DeliveryHold(
                    Chapter3DeliveryHoldReason.Uninitialized,
                    "the drop reported no slots; it has not finished initializing");
            }

            var fingerprint = new Release1ConsignmentFingerprint(
                productId, packagingId, brickCount);
            int matches = Release1ConsignmentClassifier.CountIdentityMatches(
                slots, fingerprint, out Release1SmallCourtesySlotSnapshot? match);

            // This is checked before the single-match case, so matching bricks split over several
            // slots are held as Spread even if one slot alone holds enough.
            if (matches > 1)
            {
                return new Chapter3DeliveryHold(
                    Chapter3DeliveryHoldReason.Spread,
                    $"matching bricks sit in {matches} slots; the whole delivery must sit in one slot");
            }

            if (matches == 1)
            {
                // A surplus counts as complete. With 5 bricks frozen, a slot holding 7 completes,
                // while one holding 3 is held as Short with "holds 3 of 5".
                if (match!.Quantity >= brickCount)
                {
                    return new Chapter3DeliveryComplete(match.SlotIndex);
                }

                return new Chapter3DeliveryHold(
                    Chapter3DeliveryHoldReason.Short,
                    $"slot {match.SlotIndex} holds {match.Quantity} of {brickCount} bricks");
            }

            // This is reached only with no identity match. A non-empty packaged slot whose product
            // id equals the frozen one (compared ordinally) is reported as wrong packaging before
            // the broader wrong-product check runs.
            if (slots.Any(slot =>
                slot is not null && slot.Quantity > 0 && slot.IsPackaged &&
                string.Equals(slot.ProductId, productId, StringComparison.Ordinal)))
            {
                return new Chapter3DeliveryHold(
                    Chapter3DeliveryHoldReason.WrongPackaging,
                    "the product is there but not in brick packaging");
            }

            if (slots.Any(slot =>
                slot is not null && slot.Quantity > 0 && slot.IsPackaged))
            {
                return new Chapter3DeliveryHold(
                    Chapter3DeliveryHoldReason.WrongProduct,
                    "no slot holds the frozen product");
            }

            // Non-empty slots that are not packaged also land here, since both checks above
            // require IsPackaged.
            return new Chapter3DeliveryHold(
                Chapter3DeliveryHoldReason.Empty,
                "the drop holds nothing yet");
        }
    }
}
