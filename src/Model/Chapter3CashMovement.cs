/*
 * Holds a cash advance and the progress of moving it out of the family locker as 1000-unit stacks.
 * Validate checks these terms against a job reward and an offered flag. TryReadLocker picks the
 * locker closet out of a ready hold-room snapshot, and IsCash picks out cash slots.
 * FamilyLockerGuid is shared by the plan parsing in Validate and the closet lookup.
 */
using System;
using System.Linq;

namespace OrganizedCrime.Model;

/// Cash advance moved out of the family locker in stacks of 1000.
internal sealed record Chapter3CashMovement(
    int Advance,
    string? Plan = null,
    int ConfirmedSlots = 0,
    bool PendingDecrement = false,
    bool Ambiguous = false,
    double? CreditBefore = null,
    bool Paid = false)
{
    /// <summary>
    /// Resolved once, in "D" format; Single throws during type initialization if that definition
    /// name is absent or repeated.
    /// </summary>
    internal static readonly string FamilyLockerGuid = SyndicateHqStorageContract.Definitions
        .Single(d => d.Name == "HQ_PlayerLocker_J").Guid.ToString("D");

    /// <summary>
    /// Rewards above 17000 get a 10000 advance, so 18000 gives 10000 and 17000 gives 5000.
    /// </summary>
    internal static int AdvanceForReward(int reward) =>
        reward > 17000 ? 10000 : 5000;

    /// <summary>
    /// Integer division, so 5000 gives 5 stacks and 10000 gives 10.
    /// </summary>
    internal int Stacks => Advance / 1000;
    internal bool Reconciling => Plan != null;

    internal void Validate(int reward, bool offered)
    {
        if (reward < Chapter3JobTuning.MinReward || reward > Chapter3JobTuning.MaxReward || reward % Chapter3JobTuning.RewardStep != 0 ||
            Advance != AdvanceForReward(reward))
            throw new ArgumentException("Cash movement terms were invalid.");
        if (Plan == null)
        {
            // Without a plan, every progress field must still hold its default value.
            if (ConfirmedSlots != 0 || PendingDecrement || Ambiguous ||
                CreditBefore.HasValue || Paid)
                throw new ArgumentException("Cash movement progress had no plan.");
            return;
        }
        // A plan is rejected while the job is offered. It must parse for the locker, consume
        // exactly the advance, and take one slot per stack from 1000 to 0. A credit snapshot
        // requires all stacks confirmed with no pending decrement, and Paid requires that snapshot
        // and no ambiguity.
        if (offered || !Release1TheEnvelopeClosetPlan.TryParse(Plan, FamilyLockerGuid, out var parsed) ||
            parsed.ConsumedAmount != Advance || parsed.Slots.Count != Stacks ||
            parsed.Slots.Any(s => s.PreBalance != 1000d || s.PostBalance != 0d) ||
            ConfirmedSlots < 0 || ConfirmedSlots > Stacks ||
            (PendingDecrement && ConfirmedSlots == Stacks) ||
            (CreditBefore.HasValue &&
                (ConfirmedSlots != Stacks || PendingDecrement ||
                 !double.IsFinite(CreditBefore.Value) || CreditBefore.Value < 0d)) ||
            (Paid && (!CreditBefore.HasValue || Ambiguous)))
            throw new ArgumentException("Cash movement transaction was inconsistent.");
    }

    /// Ready room, the family locker, slot indices exactly 0..SlotCount-1.
    internal static bool TryReadLocker(
        Release1HoldRoomSnapshot? room, out Release1HoldRoomClosetSnapshot? locker)
    {
        locker = null;
        // A null room yields a null Readiness, which is not Ready, so it returns false.
        if (room?.Readiness != Release1HoldRoomReadiness.Ready) return false;
        try
        {
            room.Validate();
            var closet = room.Closets.SingleOrDefault(c => c.ClosetGuid == FamilyLockerGuid);
            if (closet == null) return false;
            // With SlotCount 3, indices {2,0,1} pass, while {0,0,1} or {0,1} fail.
            if (!closet.Slots.Select(s => s.SlotIndex).OrderBy(i => i).SequenceEqual(Enumerable.Range(0, closet.SlotCount)))
                return false;
            locker = closet;
            return true;
        }
        catch (ArgumentException) { return false; }
    }

    /// Positive cash only.
    internal static bool IsCash(Release1SmallCourtesySlotSnapshot slot) =>
        slot.Quantity > 0 && string.Equals(slot.ProductId, "cash", StringComparison.Ordinal);
}
