/*
 * Runs a cash job in which the player deposits full $1,000 stacks into one family locker and is
 * then repaid the advance plus the reward through the wallet. Offers are frozen and accepted only
 * while the host is ready, the locker holds no cash and it has enough empty slots. Poll builds a
 * slot plan, consumes each planned slot and credits the wallet, and saves progress into the shared
 * state through Set after each step. Each step records its intent before acting and reads back
 * afterwards, so a later Poll can tell a confirmed step from one that must be held for
 * reconciliation. Commands given to Queue take effect only at the start of the next Poll.
 */
using System.Collections.Concurrent;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Chapter3;

/// <summary>Two-day family-locker close collection; payment is not product delivery/drop credit.</summary>
internal sealed class Chapter3CashFeature
{
    private readonly Chapter3FeatureContext _ctx;
    private readonly Chapter3DeliveryFeature _delivery;
    /// <summary>
    /// Queue adds commands and only Poll drains them, so their state changes happen during a host
    /// poll; the concurrent queue allows both sides to touch it at once.
    /// </summary>
    private readonly ConcurrentQueue<string> _qa = new();
    internal Chapter3CashFeature(Chapter3FeatureContext ctx, Chapter3DeliveryFeature delivery) { _ctx = ctx; _delivery = delivery; }

    /// <summary>
    /// True only when the context is not disposed, both the runtime phase and the saved phase are
    /// Active, and the host context reads Ready for the same player as the saved state; any
    /// exception counts as not ready.
    /// </summary>
    internal bool Ready()
    {
        if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State?.Phase != Chapter3Phase.Active) return false;
        try { return _ctx.Context.TryRead(out var host) == Release1StoryHostContextReadStatus.Ready && host.PlayerId == _ctx.State.PlayerId; } catch { return false; }
    }
    private bool TryLocker(out Release1HoldRoomClosetSnapshot locker)
    {
        // On failure locker is left null, so callers must not use it then.
        locker = null!;
        try { return _ctx.CashWorld is { } world && world.TryReadHoldRoom(out var room) == Release1SmallCourtesyWorldReadStatus.Ready && Chapter3CashMovement.TryReadLocker(room, out locker); }
        catch { return false; }
    }
    private bool Eligible(int stacks)
    {
        // Requires every occupied slot to be classifiable and none to hold cash, plus at least
        // `stacks` empty slots; three stacks need three slots with Quantity 0.
        if (!TryLocker(out var locker) || _ctx.CashWorld is not { } world || !TryCashSlots(world, locker, out var cash) || cash.Count != 0) return false;
        return locker.Slots.Count(s => s.Quantity == 0) >= stacks;
    }
    private static bool TryCashSlots(IHoldRoomWorld world, Release1HoldRoomClosetSnapshot locker, out IReadOnlyList<Release1TheEnvelopeCashSlot> cash)
    {
        List<Release1TheEnvelopeCashSlot> observed = []; cash = observed;
        // Walks occupied slots in ascending index order and stops at the first unclassifiable
        // slot, so a partial list never counts as success.
        foreach (var slot in locker.Slots.Where(s => s.Quantity > 0).OrderBy(s => s.SlotIndex))
        {
            if (!TryClassifySlot(world, slot, out var balance)) return false;
            if (balance is not null) observed.Add(new Release1TheEnvelopeCashSlot(slot.SlotIndex, balance.Value));
        }
        return true;
    }
    private static bool TryClassifySlot(IHoldRoomWorld world, Release1SmallCourtesySlotSnapshot slot, out double? balance)
    {
        // Three outcomes: true with a null balance is a known non-cash slot; true with a value is
        // a cash reading; false is an unreadable, negative or non-finite balance, or Unavailable
        // for a slot that IsCash reports as cash.
        balance = null;
        try
        {
            var status = world.TryReadHoldRoomSlotCashBalance(Chapter3CashMovement.FamilyLockerGuid, slot.SlotIndex, out var cash);
            if (status == Release1SmallCourtesyWorldReadStatus.Unavailable) return !Chapter3CashMovement.IsCash(slot); // Known item/vehicle, not cash.
            if (status != Release1SmallCourtesyWorldReadStatus.Ready || !float.IsFinite(cash) || cash < 0f) return false;
            balance = cash; return true;
        }
        catch { return false; }
    }
    internal bool TryFreezeOffer(Chapter3JobOffer offer, out Chapter3JobOffer frozen)
    {
        frozen = offer;
        // The advance is derived from the reward and validated before any world read, so an
        // invalid reward is refused without touching the locker.
        var advance = Chapter3CashMovement.AdvanceForReward(offer.Reward);
        var candidate = new Chapter3CashMovement(advance, null, 0, false, false, null, false);
        try { candidate.Validate(offer.Reward, offered: true); } catch (ArgumentException) { return false; }
        if (!Ready() || !Eligible(candidate.Stacks)) return false;
        // Clears product, storage and shutdown fields so the frozen offer carries only cash terms.
        frozen = offer with { JobType = Chapter3JobType.CashMovement, ProductId = null, ProductName = null, StorageRun = null, CashMovement = candidate, Shutdown = null };
        return true;
    }
    /// <summary>
    /// Eligibility is checked again at accept because the locker may have changed since the offer
    /// was frozen.
    /// </summary>
    internal bool TryAccept(Chapter3JobOffer offer) => Ready() && offer.Shutdown is null && offer.CashMovement is { } frozen && Eligible(frozen.Stacks);

    /// <summary>
    /// Reports under the key "jobId:cash-key" and always returns false, so callers can return
    /// Hold(...) directly as their failure result.
    /// </summary>
    private bool Hold(int jobId, string key, string reason) { _ctx.LoggedDeliveryHolds.Report($"{jobId}:cash-{key}", $"Chapter 3 job {jobId} cash holding: {reason}."); return false; }
    private void Set(Chapter3CashMovement run)
    {
        // An unchanged run leaves Revision alone; otherwise the active job's run is replaced and
        // Revision goes up by one. An active job must exist.
        var state = _ctx.State; if (state.JobBoard.ActiveJob!.CashMovement == run) return;
        _ctx.State = state with { JobBoard = state.JobBoard with { ActiveJob = state.JobBoard.ActiveJob with { CashMovement = run } }, Revision = state.Revision + 1 };
    }
    internal void Poll(int chapterDay)
    {
        if (!Ready()) return;
        var early = _ctx.State.JobBoard.ActiveJob;
        // This check runs before queued commands are applied, so a job with both cash and shutdown
        // terms blocks them too.
        if (early?.CashMovement is not null && early.Shutdown is not null) { Hold(early.JobId, "terms", "cash and shutdown terms are ambiguous"); return; }
        while (_qa.TryDequeue(out var command)) ApplyQa(command, chapterDay);
        if (_ctx.State.JobBoard.ActiveJob is not { CashMovement: { } run } job) return;
        // Drops hold reports that belong to other jobs and keeps this job's reports.
        _ctx.LoggedDeliveryHolds.ClearWhere(key => !key.StartsWith($"{job.JobId}:", StringComparison.Ordinal));
        // Past the deadline, a run that is not reconciling does nothing here and expiry is left to
        // Fail; once run.Reconciling is set, the run keeps going after the deadline so a started
        // transaction can finish.
        if (!run.Reconciling && chapterDay > job.DeadlineDay) return;
        if (_ctx.CashWorld is not { } world || !TryLocker(out var locker)) { Hold(job.JobId, "unreadable", "family locker J was unreadable"); return; }
        // The plan is built once and then saved on the run, so later polls resume consumption
        // instead of planning again.
        if (run.Plan is null)
        {
            if (!TryCashSlots(world, locker, out var cashSlots)) { Hold(job.JobId, "unreadable", "J cash reads were unreadable"); return; }
            // Each cash slot must hold exactly 1000 with Quantity 1; a single slot holding 500
            // holds the whole job.
            if (cashSlots.Any(s => s.Balance != 1000d || locker.Slots.Single(item => item.SlotIndex == s.SlotIndex).Quantity != 1)) { Hold(job.JobId, "stacks", "cash requires full $1,000 stacks"); return; }
            var classification = Release1TheEnvelopeClosetClassifier.Classify(new(Release1HoldRoomReadiness.Ready, [locker]), [new Release1TheEnvelopeClosetCash(Chapter3CashMovement.FamilyLockerGuid, true, cashSlots)], 1, run.Advance, out _, out _);
            // Insufficient cash only waits; nothing has been taken yet.
            if (classification != Release1TheEnvelopeClosetObservation.Sufficient || !Release1TheEnvelopeClosetPlan.TryBuild(cashSlots, Chapter3CashMovement.FamilyLockerGuid, run.Advance, out var plan)) { Hold(job.JobId, "waiting", $"waiting for {run.Stacks} full cash stacks; partial deposits stay yours"); return; }
            // Only the first planned slot is locked while its balance is checked again and the
            // plan is saved; the finally block unlocks it on every path.
            var lockSlot = plan.Slots[0].SlotIndex;
            if (!Lock(world, lockSlot, true)) { Hold(job.JobId, "lock", "first cash slot is busy"); return; }
            try { if (!ReadBalance(world, lockSlot, out var recheck) || recheck != 1000d) { Hold(job.JobId, "changed", "cash changed before the transaction"); return; } run = run with { Plan = plan.Serialize() }; Set(run); }
            finally { Lock(world, lockSlot, false); }
        }
        // Consume and Pay each hold and return false when they cannot confirm their step, so the
        // job completes only once both are confirmed, on this poll or a later one.
        if (!Consume(world, job.JobId, ref run)) return;
        if (!Pay(job.JobId, job.Reward, ref run)) return;
        var completion = Chapter3JobScheduler.Complete(_ctx.State.JobBoard, job.JobId, true, chapterDay);
        // The completion is counted as a success through the delivery feature before the board is
        // saved.
        _ctx.State = _ctx.State with { JobBoard = _delivery.CountPostWarehouseSuccessLocked(completion.Board), Revision = _ctx.State.Revision + 1 };
        _ctx.LoggedDeliveryHolds.ClearAll(); _ctx.Log($"Chapter 3 cash job {job.JobId} reimbursed ${run.Advance:N0} and paid ${job.Reward:N0} once.");
    }
    private bool Consume(IHoldRoomWorld world, int jobId, ref Chapter3CashMovement run)
    {
        // A saved plan that cannot be parsed marks the run ambiguous, which blocks any further
        // decrement.
        if (!Release1TheEnvelopeClosetPlan.TryParse(run.Plan, Chapter3CashMovement.FamilyLockerGuid, out var plan)) { run = run with { Ambiguous = true }; Set(run); return Hold(jobId, "plan-unreadable", "saved cash plan was unreadable; ambiguous transaction requires reconciliation"); }
        // Resumes after ConfirmedSlots, so slots that are already confirmed are never decremented
        // again.
        foreach (var planned in plan.Slots.Skip(run.ConfirmedSlots))
        {
            if (!Lock(world, planned.SlotIndex, true)) return Hold(jobId, "lock", "a planned cash slot is busy");
            try
            {
                if (!TryObserve(world, planned.SlotIndex, out var current)) return Hold(jobId, "read", "planned cash slot read-back was unreadable");
                // For a plan of pre 1000 and post 0, reading 0 while PendingDecrement is set means
                // the earlier change landed, so the slot is confirmed without repeating it.
                if (current == planned.PostBalance && run.PendingDecrement) { run = run with { ConfirmedSlots = run.ConfirmedSlots + 1, PendingDecrement = false, Ambiguous = false }; Set(run); continue; }
                if (run.Ambiguous) return Hold(jobId, "ambiguous", "saved partial consumption requires reconciliation; no repeat decrement");
                // Any balance other than the saved pre balance means something else changed the
                // slot, so the run is marked ambiguous rather than decremented.
                if (current != planned.PreBalance) { run = run with { Ambiguous = true }; Set(run); return Hold(jobId, "diverged", "planned slot diverged from its saved pre/post balances"); }
                // The intent is saved before the change so a later poll can recognise a change
                // that landed without being confirmed.
                run = run with { PendingDecrement = true }; Set(run);
                // The delta is post minus pre, for example 0 - 1000 = -1000. Exceptions are
                // ignored because the read-back below decides the outcome.
                try { world.TryChangeHoldRoomSlotCashBalance(Chapter3CashMovement.FamilyLockerGuid, planned.SlotIndex, (float)(planned.PostBalance - planned.PreBalance)); } catch { }
                if (!TryObserve(world, planned.SlotIndex, out current)) return Hold(jobId, "read", "cash decrement read-back was unreadable");
                // A read-back equal to the pre balance means the change did not apply, so the
                // pending intent is kept without ambiguity; any other value marks the run
                // ambiguous.
                if (current != planned.PostBalance) { if (current != planned.PreBalance) { run = run with { Ambiguous = true }; Set(run); } return Hold(jobId, "decrement", "cash decrement not confirmed; saved intent retained"); }
                run = run with { ConfirmedSlots = run.ConfirmedSlots + 1, PendingDecrement = false }; Set(run);
            }
            finally { Lock(world, planned.SlotIndex, false); }
        }
        return true;
    }
    /// <summary>
    /// An empty slot reads as 0. A quantity other than 0 or 1 returns true with a null balance,
    /// which matches no planned balance, so the caller treats it as divergence.
    /// </summary>
    private bool TryObserve(IHoldRoomWorld world, int index, out double? balance)
    {
        balance = null; if (!TryLocker(out var locker)) return false;
        var slot = locker.Slots.SingleOrDefault(s => s.SlotIndex == index); if (slot is null) return false;
        if (slot.Quantity == 0) { balance = 0; return true; }
        if (slot.Quantity != 1) return true; // Free or item, not ambiguous cash.
        return TryClassifySlot(world, slot, out balance);
    }
    private static bool ReadBalance(IHoldRoomWorld world, int slot, out double balance)
    {
        // Unlike TryClassifySlot, this treats Unavailable as a failed read.
        balance = 0; try { var read = world.TryReadHoldRoomSlotCashBalance(Chapter3CashMovement.FamilyLockerGuid, slot, out var amount); if (read != Release1SmallCourtesyWorldReadStatus.Ready || !float.IsFinite(amount) || amount < 0) return false; balance = amount; return true; }
        catch { return false; }
    }
    private static bool Lock(IHoldRoomWorld world, int slot, bool locked)
    {
        // Succeeds only on Applied; an Ambiguous lock result or an exception while locking
        // triggers an unlock so the slot is not left locked.
        try { var r = world.TrySetHoldRoomSlotLocked(Chapter3CashMovement.FamilyLockerGuid, slot, locked); if (locked && r == Release1SmallCourtesyWorldMutationStatus.Ambiguous) Lock(world, slot, false); return r == Release1SmallCourtesyWorldMutationStatus.Applied; }
        catch { if (locked) Lock(world, slot, false); return false; }
    }
    private bool Pay(int jobId, int reward, ref Chapter3CashMovement run)
    {
        // Relies on the saved CreditBefore receipt: if the wallet equals receipt plus the combined
        // amount, the credit landed; if it equals the receipt, it retries; anything else holds as
        // ambiguous.
        if (run.Paid) return true;
        if (_ctx.DeadDropWorld is not IWalletWorld wallet) return Hold(jobId, "wallet", "wallet world is unavailable");
        if (!TryWallet(out var before)) return Hold(jobId, "wallet-read", "wallet balance is unreadable");
        // Advance 3000 and reward 500 give 3500; with a receipt of 200, 3700 confirms payment.
        int combined = run.Advance + reward;
        if (run.CreditBefore is { } known)
        {
            if (before == (float)(known + combined)) { run = run with { Paid = true, Ambiguous = false }; Set(run); return true; }
            if (before != (float)known) { run = run with { Ambiguous = true }; Set(run); }
            if (run.Ambiguous) return Hold(jobId, "credit-ambiguous", "wallet diverged from saved reimbursement/payment receipt");
        }
        // Computed in double and then rounded to float; a credit that fails to raise the float
        // balance is refused.
        float expectedAfter = (float)((double)before + combined);
        if (!float.IsFinite(expectedAfter) || expectedAfter <= before) return Hold(jobId, "wallet-range", "wallet cannot represent the reimbursement/payment");
        // The receipt is saved before crediting, so an interruption between the two steps stays
        // recognisable.
        run = run with { CreditBefore = before }; Set(run);
        _ctx.CreditLocked(combined);
        if (!TryWallet(out var after)) return Hold(jobId, "credit-read", "payment read-back is unreadable; saved receipt retained");
        if (after == expectedAfter) { run = run with { Paid = true }; Set(run); return true; }
        // A balance still equal to the receipt means no credit applied, so the next poll may retry
        // without ambiguity.
        if (after != before) { run = run with { Ambiguous = true }; Set(run); }
        return Hold(jobId, "credit", "payment not confirmed; receipt retained without another drain");
        bool TryWallet(out float balance) { balance = 0; try { return wallet.TryReadCashBalance(out balance) == Release1SmallCourtesyWorldReadStatus.Ready && float.IsFinite(balance) && balance >= 0; } catch { return false; } }
    }
    internal void Fail(int day)
    {
        // Acts only on an active cash job without shutdown terms whose run is not reconciling; the
        // job completes as a failure and the locker is not touched.
        if (!Ready() || _ctx.State.JobBoard.ActiveJob is not { } job || job.CashMovement is not { } run || job.Shutdown is not null || run.Reconciling) return;
        var result = Chapter3JobScheduler.Complete(_ctx.State.JobBoard, job.JobId, false, day);
        _ctx.State = _ctx.State with { JobBoard = result.Board, Revision = _ctx.State.Revision + 1 };
        _delivery.ApplyLedgerTickLocked(result.Effects, day);
        _ctx.LoggedDeliveryHolds.ClearAll(); _ctx.Log($"Chapter 3 cash job {job.JobId} failed; reward-only make-good opened; locker untouched.");
    }

    /// <summary>
    /// Discards pending commands without applying them.
    /// </summary>
    internal void ClearQaForLoad() { while (_qa.TryDequeue(out _)) { } }
    internal Chapter3QaResult Queue(string command)
    {
        if (!Ready()) return new(false, "cash QA refused: canonical host Chapter 3 is not active.");
        if (command is not ("offer" or "expire")) return new(false, "Usage: oc_ch3 offer cash | cash expire | cash status");
        _qa.Enqueue(command); return new(true, "cash QA queued: " + command + "; applies on the next host poll.");
    }
    private void ApplyQa(string command, int day)
    {
        if (command == "expire")
        {
            if (_ctx.State.JobBoard.ActiveJob?.CashMovement is not { } active) { _ctx.Log("Cash QA expiry refused: no active cash job."); return; }
            // Fail ignores reconciling runs, and the log line reports suppression in that case.
            Fail(day); _ctx.Log(active.Reconciling ? "Cash QA expiry suppressed: transaction reconciliation has begun." : "Cash QA deadline expired."); return;
        }
        var board = _ctx.State.JobBoard; if (board.ActiveJob is not null) { _ctx.Log("Cash QA offer refused: a job is active."); return; }
        // Uses the open offer if one exists; otherwise it builds an offer whose reward cycles
        // through 11 steps, so offer ids 1 and 12 both get MinReward.
        var proposal = board.OpenOffer ?? new Chapter3JobOffer(board.NextOfferId, Chapter3JobType.CashMovement, Chapter3JobTuning.MinReward + (((board.NextOfferId - 1) % 11) * Chapter3JobTuning.RewardStep), day, day + Chapter3JobTuning.OfferResponseDays);
        if (!TryFreezeOffer(proposal, out var offer)) { _ctx.Log("Cash QA offer refused: J has cash, insufficient free slots, or an unreadable HQ."); return; }
        // NextOfferId stays at least the offer id plus one, and the job type is added to TypesSeen
        // only once.
        _ctx.State = _ctx.State with { JobBoard = board with { OpenOffer = offer, LastTypeOffered = offer.JobType, NextOfferId = Math.Max(board.NextOfferId, offer.OfferId + 1), TypesSeen = board.TypesSeen.Contains(offer.JobType) ? board.TypesSeen : board.TypesSeen.Append(offer.JobType).ToArray(), LastRefusedOfferId = null }, Revision = _ctx.State.Revision + 1 };
        _ctx.Log($"Cash QA offer {offer.OfferId}: {Chapter3NellCopy.CashOfferText(offer.CashMovement!, offer.Reward)}");
    }
    internal IReadOnlyList<string> Status()
    {
        if (!Ready()) return ["cash: canonical host Chapter 3 is not active."];
        // Takes the cash run from the active job, then the open offer, then the last completed
        // job, and takes the reward from the same source.
        var board = _ctx.State.JobBoard; var run = board.ActiveJob?.CashMovement ?? board.OpenOffer?.CashMovement ?? board.LastCompletedJob?.CashMovement;
        if (run is null) return ["cash: none."];
        int reward = board.ActiveJob?.CashMovement is not null ? board.ActiveJob.Reward : board.OpenOffer?.CashMovement is not null ? board.OpenOffer.Reward : board.LastCompletedJob!.Reward;
        // Counts cash slots holding 1000 with Quantity 1; any failed read leaves the count null,
        // which is shown as unreadable.
        int? observed = null; if (TryLocker(out var locker) && _ctx.CashWorld is { } world && TryCashSlots(world, locker, out var cash)) observed = cash.Count(s => s.Balance == 1000 && locker.Slots.Single(item => item.SlotIndex == s.SlotIndex).Quantity == 1);
        List<string> lines = [$"cash: advance ${run.Advance:N0}; reward ${reward:N0}; total ${run.Advance + reward:N0}; J {Chapter3CashMovement.FamilyLockerGuid}", $"cash: stacks expected {run.Stacks}, observed {observed?.ToString() ?? "unreadable"}; plan state {(run.Paid ? "paid" : run.Ambiguous ? "ambiguous" : run.Reconciling ? "consuming" : "waiting")}; deadline {(board.ActiveJob?.CashMovement is null ? "two days after accept/closed" : $"day {board.ActiveJob.DeadlineDay}")}", $"cash: credit receipt before {run.CreditBefore?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}; confirmed {run.Paid}; confirmed decrements {run.ConfirmedSlots}"];
        // A slot below ConfirmedSlots is confirmed, the slot at ConfirmedSlots with a pending
        // decrement is pending, and the rest are planned.
        if (Release1TheEnvelopeClosetPlan.TryParse(run.Plan, Chapter3CashMovement.FamilyLockerGuid, out var plan)) lines.AddRange(plan.Slots.Select((slot, i) => $"cash: slot {slot.SlotIndex}: {slot.PreBalance:0} -> {slot.PostBalance:0}; {(i < run.ConfirmedSlots ? "confirmed" : i == run.ConfirmedSlots && run.PendingDecrement ? "pending" : "planned")}"));
        return lines;
    }
    internal Chapter3PresentationPlan Project(Chapter3PresentationPlan plan)
    {
        // Applies only to an active cash job shown in the quest keyed chapter3.job that has
        // exactly one deposit entry and exactly one payment entry.
        if (_ctx.State?.JobBoard.ActiveJob is not { CashMovement: not null } job || plan.Quest is not { Key: "chapter3.job" } quest) return plan;
        string depositScope = Chapter3QuestCopy.CashDepositScope(job.JobId), paymentScope = Chapter3QuestCopy.CashPaymentScope(job.JobId);
        if (quest.Entries.Count(e => e.Scope == depositScope) != 1 || quest.Entries.Count(e => e.Scope == paymentScope) != 1) return plan;
        // Both entries get the storage room marker only when all three of its coordinates are
        // finite; otherwise, or on any exception, the plan is returned unchanged.
        try { if (_ctx.StorageRoomMarker?.Invoke() is not { } marker || !float.IsFinite(marker.X) || !float.IsFinite(marker.Y) || !float.IsFinite(marker.Z)) return plan; return plan with { Quest = quest with { Entries = quest.Entries.Select(e => e.Scope is var s && (s == depositScope || s == paymentScope) ? e with { Marker = marker } : e).ToArray() } }; }
        catch { return plan; }
    }
}
