/*
 * Exercises three model pieces that need no game state, so this class runs outside the World
 * collection. It builds a cash plan from envelope slots and reads it back from saved text. It
 * picks dead drops from a correlation id, and it classifies hold-room slots against a consignment
 * fingerprint.
 */
using OrganizedCrime.Model;

namespace OrganizedCrime.Tests;

public sealed class CoreModelTests
{
    /// <summary>
    /// The closet id the plan is bound to; TryParse gets the same id, and text naming any other
    /// closet is rejected.
    /// </summary>
    private const string Locker = "6f1c2a10-0c3e-4b5e-9a41-2d7f0e51a00a";

    [Fact]
    public void ACashPlanTakesSlotsInOrderAndSurvivesItsSavedText()
    {
        var cash = new[]
        {
            new Release1TheEnvelopeCashSlot(4, 1000d),
            new Release1TheEnvelopeCashSlot(1, 1000d),
            new Release1TheEnvelopeCashSlot(2, 0d),
            new Release1TheEnvelopeCashSlot(3, 1000d),
        };

        // Slots are spent in index order, not list order, and empty slots are skipped. Slot 1
        // gives 1000 and is left at 0, slot 2 holds nothing, and slot 3 gives the remaining 500
        // and is left at 500, so slot 4 is never touched.
        Assert.True(Release1TheEnvelopeClosetPlan.TryBuild(cash, Locker, 1500, out var plan));
        Assert.Equal(new[] { (1, 1000d, 0d), (3, 1000d, 500d) },
            plan.Slots.Select(s => (s.SlotIndex, s.PreBalance, s.PostBalance)));
        Assert.Equal(1500d, plan.ConsumedAmount);
        // The funded slots hold 3000 in total, so a request for 3001 fails.
        Assert.False(Release1TheEnvelopeClosetPlan.TryBuild(cash, Locker, 3001, out _));

        Assert.True(Release1TheEnvelopeClosetPlan.TryParse(plan.Serialize(), Locker, out var parsed));
        Assert.Equal(plan.Slots, parsed.Slots);
    }

    /// <summary>
    /// Each text breaks one rule: no text, a foreign closet, a post balance equal to the pre
    /// balance, a repeated slot index, an unknown version tag, or a non-numeric amount.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("v1|another-closet|1:1000:0")]
    [InlineData("v1|" + Locker + "|1:1000:1000")]
    [InlineData("v1|" + Locker + "|1:1000:0;1:1000:0")]
    [InlineData("v2|" + Locker + "|1:1000:0")]
    [InlineData("v1|" + Locker + "|1:x:0")]
    public void ACashPlanThatDoesNotFitTheClosetIsUnreadable(string? text)
        => Assert.False(Release1TheEnvelopeClosetPlan.TryParse(text, Locker, out _));

    /// <summary>
    /// The guid also forms the name; only the empty flag varies between candidates.
    /// </summary>
    private static Release1SmallCourtesyDropCandidate Drop(string guid, bool empty = true)
        => new(guid, "Drop " + guid, "", 1, 0, 2, empty);

    [Fact]
    public void DropsAreChosenAmongEmptyOnesTheSameWayWhateverTheListOrder()
    {
        var drops = new[] { Drop("a"), Drop("b", empty: false), Drop("c"), Drop("d") };

        // The same correlation id must pick the same drop from the reversed list, and the
        // non-empty "b" is never eligible.
        Assert.True(Release1DeadDropSelection.TryChooseSingle(drops, "corr-7", out var single));
        Assert.True(Release1DeadDropSelection.TryChooseSingle(drops.Reverse().ToArray(), "corr-7", out var again));
        Assert.Equal(single, again);
        Assert.NotEqual("b", single!.Guid);

        Assert.True(Release1DeadDropSelection.TryChoosePair(drops, "corr-7", out var first, out var second));
        Assert.NotEqual(first!.Guid, second!.Guid);
        Assert.DoesNotContain("b", new[] { first.Guid, second.Guid });

        // Two candidates sharing one guid cannot form a pair, and a blank correlation id throws
        // instead of returning false.
        Assert.False(Release1DeadDropSelection.TryChoosePair(new[] { Drop("a"), Drop("a") }, "corr-7", out _, out _));
        Assert.Throws<ArgumentException>(() => Release1DeadDropSelection.TryChooseSingle(drops, " ", out _));
    }

    [Fact]
    public void AHoldRoomHoldsAConsignmentOnlyAsOneExactPackagedStack()
    {
        var fingerprint = new Release1ConsignmentFingerprint("meth", "brick", 3);
        static Release1SmallCourtesySlotSnapshot Slot(int index, string packaging, int quantity)
            => new(index, "meth", packaging, quantity, true);
        Release1HoldObservation Observe(params Release1SmallCourtesySlotSnapshot[] slots)
            => Release1HoldRoomClassifier.Classify(
                new Release1HoldRoomSnapshot(Release1HoldRoomReadiness.Ready,
                    new[] { new Release1HoldRoomClosetSnapshot("closet-a", 10, slots) }),
                fingerprint, 1, out _);

        Assert.Equal(Release1HoldObservation.Held, Observe(Slot(0, "brick", 3)));
        Assert.Equal(Release1HoldObservation.Missing, Observe(new Release1SmallCourtesySlotSnapshot(0, "meth", null, 3, false)));
        // A second brick stack beside the exact one makes the result Ambiguous rather than Held.
        Assert.Equal(Release1HoldObservation.Ambiguous,
            Observe(Slot(0, "brick", 3), Slot(1, "brick", 2)));
    }
}
