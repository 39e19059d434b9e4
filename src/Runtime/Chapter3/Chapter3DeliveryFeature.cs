/*
 * Settles Chapter 3 courier jobs by watching world dead drops. A close event on the active job's
 * drop starts a check. The check reads slot snapshots and classifies the stack against the job's
 * product, packaging and brick count. It then removes the bricks under a world slot lock, confirms
 * the decrement by re-reading, and only then pays and completes the job through
 * Chapter3JobScheduler. Shared state lives in Chapter3FeatureContext: the chapter state record
 * (replaced with a bumped Revision on each change), the pending removal receipt, the held slot
 * lock, the drop subscription and the hold log. Recovery jobs move through staging at the pickup,
 * custody once the staged bricks leave, and removal at the handoff; storage runs reuse the handoff
 * removal and keep their receipt through _ctx.Storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Chapter3;

/// <summary>
/// Chapter 3 dead-drop delivery: completion checks for the harbor and emergency-supply
/// deliveries, the package-recovery handoff and the storage handoff, and the expiry check
/// for Emergency Supply. The checks run on the dead-drop close event. Removal happens under
/// a held slot lock and is confirmed by a re-read; an unverified removal is saved as pending
/// and reconciled on the next pass, so decrements are never repeated.
/// </summary>
internal sealed class Chapter3DeliveryFeature
{
    /// <summary>
    /// Context shared with the other Chapter 3 features; chapter state, the pending removal
    /// receipt, the slot lock record and the drop subscription are all read and written through it.
    /// </summary>
    private readonly Chapter3FeatureContext _ctx;
    /// <summary>
    /// Handed unchanged to TrySubscribeDeadDropClosed as the close handler whenever
    /// RefreshDropSubscriptionsLocked binds a drop.
    /// </summary>
    private readonly Action<string> _onDeadDropClosed;

    public Chapter3DeliveryFeature(Chapter3FeatureContext ctx, Action<string> onDeadDropClosed)
    {
        // Both arguments are required; a null throws here rather than later at subscription or
        // check time.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _onDeadDropClosed = onDeadDropClosed ?? throw new ArgumentNullException(nameof(onDeadDropClosed));
    }

    /// <summary>
    /// Stages the recovery's brick count at the pickup drop, preserving packaging identity.
    /// Reads the pickup, stages at slot 0 or verifies an existing exact stage, and only then
    /// returns the staged flags; returns false (flags unchanged) when staging cannot be proven.
    /// </summary>
    internal bool TryStageRecoveryLocked(
        Chapter3PackageRecovery recovery,
        out Chapter3PackageRecovery staged,
        out string reason)
    {
        // staged starts as the unchanged input, so every false return leaves the caller's flags as
        // they were.
        staged = recovery;
        reason = string.Empty;
        // Recovery always stages into slot 0 of the pickup drop; custody and cleanup later find it
        // again through StagedSlotIndex.
        const int slotIndex = 0;

        if (!TryReadSlotsLocked(recovery.Pickup.Guid, out var pickupSlots))
        {
            reason = "the pickup drop was unreadable";
            return false;
        }

        // TryReadSlotsLocked rejects duplicate slot indices, so SingleOrDefault here finds at most
        // one candidate.
        var existing = pickupSlots.SingleOrDefault(candidate => candidate.SlotIndex == slotIndex);
        // An occupied slot 0 is either this job's own earlier stage, which counts as staged
        // without a second insert, or something else, which holds.
        if (existing != null && existing.Quantity > 0)
        {
            // Example: a recovery of 6 bricks finds slot 0 holding 6 packaged bricks with the same
            // product and packaging ids and accepts it as staged; 5 bricks, or unpackaged product,
            // falls to the hold below.
            if (existing.Quantity == recovery.BrickCount
                && existing.IsPackaged
                && string.Equals(existing.ProductId, recovery.ProductId, StringComparison.Ordinal)
                && string.Equals(existing.PackagingId, recovery.PackagingId, StringComparison.Ordinal))
            {
                staged = recovery with { StagedSlotIndex = slotIndex, Staged = true };
                return true;
            }

            reason = "the pickup drop changed before staging";
            return false;
        }

        // The insert status is not trusted on its own; the result is judged by the re-read that
        // follows.
        Release1SmallCourtesyWorldMutationStatus status;
        try
        {
            status = _ctx.DeadDropWorld.TryInsertPackagedProduct(
                recovery.Pickup.Guid,
                slotIndex,
                recovery.ProductId,
                recovery.PackagingId,
                recovery.BrickCount,
                out var message);
        }
        catch (Exception exception)
        {
            // A throwing insert is reported by exception type only and leaves staging unproven.
            reason = $"staging faulted ({exception.GetType().Name})";
            return false;
        }

        // Verification re-reads the whole drop, so even a non-Applied status counts as staged when
        // slot 0 now holds the exact packaged stack.
        if (TryReadSlotLocked(recovery.Pickup.Guid, slotIndex, out var stagedSlot)
            && stagedSlot.Quantity == recovery.BrickCount
            && stagedSlot.IsPackaged
            && string.Equals(stagedSlot.ProductId, recovery.ProductId, StringComparison.Ordinal)
            && string.Equals(stagedSlot.PackagingId, recovery.PackagingId, StringComparison.Ordinal))
        {
            staged = recovery with { StagedSlotIndex = slotIndex, Staged = true };
            return true;
        }

        // The reason separates an Applied insert the read could not confirm from a status the
        // world returned, which is named in lower case.
        reason = status == Release1SmallCourtesyWorldMutationStatus.Applied
            ? "staging could not be verified"
            : $"staging was {status.ToString().ToLowerInvariant()}";
        return false;
    }

    /// <summary>
    /// A world dead drop closed. Gate on the drop being one of the active job's drops so no
    /// chapter work runs for other drops, with the Active/liveness re-check first.
    /// </summary>
    internal void OnDeadDropClosedLocked(string deadDropGuid)
    {
        try
        {
            // Closes that arrive after disposal, outside the Active phase, or before state exists
            // are ignored.
            if (_ctx.Disposed
                || _ctx.Phase != Chapter3RuntimePhase.Active
                || _ctx.State == null)
            {
                return;
            }

            var job = _ctx.State.JobBoard.ActiveJob;
            // DeadDrop and EmergencySupply jobs respond only to their single delivery drop.
            var handsOff = job != null
                && (job.JobType == Chapter3JobType.DeadDrop || job.JobType == Chapter3JobType.EmergencySupply)
                && job.Delivery != null
                && string.Equals(job.Delivery.DropGuid, deadDropGuid, StringComparison.Ordinal);
            // Recovery jobs respond to a close on either end of the route; CheckRecoveryLocked
            // decides from the saved Staged, Custody and RemovalConfirmed flags which end matters
            // now.
            var recoveryHandsOff = job != null
                && job.JobType == Chapter3JobType.PackageRecovery
                && job.Recovery != null
                && (string.Equals(job.Recovery.Pickup.Guid, deadDropGuid, StringComparison.Ordinal)
                    || string.Equals(job.Recovery.Handoff.Guid, deadDropGuid, StringComparison.Ordinal));
            // Storage runs are matched on route guids alone, without a job-type test.
            var storageHandsOff = job?.StorageRun is { } run
                && (run.Route.Pickup.Guid == deadDropGuid || run.Route.Handoff.Guid == deadDropGuid);
            // A close on any drop outside the active job's route does nothing.
            if (!handsOff && !recoveryHandsOff && !storageHandsOff)
            {
                return;
            }

            // Completion needs a chapter day; when the last processed elapsed day maps to none,
            // the close is dropped.
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);
            if (chapterDay == null)
            {
                return;
            }

            // When more than one flag is true, the delivery check takes precedence over storage,
            // and storage over recovery.
            if (handsOff)
            {
                CheckDeadDropDeliveryLocked(chapterDay.Value);
                return;
            }

            if (storageHandsOff)
            {
                // Storage handoffs go through the storage feature's Poll rather than a direct call
                // here.
                _ctx.Storage.Poll(chapterDay.Value);
                return;
            }

            CheckRecoveryLocked(chapterDay.Value);
        }
        catch (Exception exception)
        {
            // Any fault is logged by exception type and swallowed, so no exception escapes to the
            // close event's caller.
            _ctx.Log($"Chapter 3 delivery check faulted: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Result of a check: NoWork when there is no matching active job or no world, Held when work
    /// remains unproven for a later pass, Completed after payment and scheduler completion.
    /// </summary>
    internal enum Chapter3DeliveryCheckOutcome
    {
        NoWork,
        Held,
        Completed
    }

    /// <summary>
    /// Checks the active dead-drop delivery, removes it on a positive classification, then
    /// pays and completes the job. Returns Held (with one deduplicated line) whenever there is
    /// work but it cannot be proven yet. Removal requires a verified lock, subtracts the job's
    /// brick count from the classified stack, confirms it by re-read, and persists removal
    /// confirmed BEFORE paying. Runs under _ctx.Gate.
    /// </summary>
    internal Chapter3DeliveryCheckOutcome CheckDeadDropDeliveryLocked(int chapterDay)
    {
        var job = _ctx.State.JobBoard.ActiveJob;
        var delivery = job?.Delivery;
        if (job == null
            || delivery == null
            || (job.JobType != Chapter3JobType.DeadDrop && job.JobType != Chapter3JobType.EmergencySupply)
            || _ctx.DeadDropWorld == null)
        {
            return Chapter3DeliveryCheckOutcome.NoWork;
        }

        // Drops logged hold keys that belong to other jobs, so the set does not grow with finished
        // jobs.
        PruneDeliveryHoldsLocked(job.JobId);
        // A receipt left by another job describes another slot and quantity, so it is discarded
        // before any reconcile.
        if (_ctx.PendingRemoval != null && _ctx.PendingRemoval.JobId != job.JobId)
        {
            _ctx.PendingRemoval = null;
        }

        // Once RemovalConfirmed is saved, later passes skip straight to payment, so the bricks are
        // never taken twice.
        if (!delivery.RemovalConfirmed)
        {
            if (!TryReadSlotsLocked(delivery.DropGuid, out var slots))
            {
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "unreadable",
                    $"Chapter 3 job {job.JobId} delivery holding: the drop was unreadable.");
                return Chapter3DeliveryCheckOutcome.Held;
            }

            var removalConfirmedNow = false;
            // A saved receipt means an earlier decrement may have landed; it is reconciled before
            // any fresh classification, because a landed decrement plus a new one would remove the
            // bricks twice.
            if (_ctx.PendingRemoval != null)
            {
                var reconciled = ReconcilePendingRemovalLocked(job, delivery.BrickCount, slots);
                if (reconciled == Chapter3PendingRemovalOutcome.Held)
                {
                    return Chapter3DeliveryCheckOutcome.Held;
                }

                // Confirmed saves RemovalConfirmed. Retry means the slot still holds its
                // pre-removal count, so the receipt is dropped and removal is tried again through
                // the classification below.
                if (reconciled == Chapter3PendingRemovalOutcome.Confirmed)
                {
                    ConfirmRemovalLocked(job);
                    removalConfirmedNow = true;
                }
                else
                {
                    _ctx.PendingRemoval = null;
                }
            }

            // ClassifyAndRemoveLocked saves RemovalConfirmed itself on success, so reaching
            // payment means the flag is already stored.
            if (!removalConfirmedNow && !ClassifyAndRemoveLocked(job, delivery, slots))
            {
                return Chapter3DeliveryCheckOutcome.Held;
            }
        }

        // EmergencySupply jobs complete without a credit; every other delivery type must be
        // credited first.
        if (job.JobType != Chapter3JobType.EmergencySupply)
        {
            // An unpaid credit leaves the job active with removal already confirmed, so the next
            // pass retries only the credit.
            if (_ctx.CreditLocked(job.Reward) != Chapter3WalletCredit.Credited)
            {
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "unpaid",
                    $"Chapter 3 job {job.JobId} reward ${job.Reward:N0} unpaid; retrying without re-removing the bricks.");
                return Chapter3DeliveryCheckOutcome.Held;
            }

            _ctx.Log($"Chapter 3 job {job.JobId} paid ${job.Reward:N0}.");
        }
        else
        {
            _ctx.Log($"Chapter 3 job {job.JobId} completed with no pay.");
        }

        // Complete with success true returns the new board and effects; the board is counted
        // toward post-warehouse successes before it is stored with a bumped Revision.
        var transition = Chapter3JobScheduler.Complete(_ctx.State.JobBoard, job.JobId, true, chapterDay);
        _ctx.State = _ctx.State with
        {
            JobBoard = CountPostWarehouseSuccessLocked(transition.Board),
            Revision = _ctx.State.Revision + 1
        };
        foreach (var effect in transition.Effects)
        {
            _ctx.Log(Chapter3FeatureContext.FormatEffect(effect));
        }

        // The job is finished, so its drop subscription, hold log and any receipt are cleared; a
        // later active job is only watched after RefreshDropSubscriptionsLocked binds again.
        DisposeDropSubscriptionsLocked();
        _ctx.LoggedDeliveryHolds.ClearAll();
        _ctx.PendingRemoval = null;
        return Chapter3DeliveryCheckOutcome.Completed;
    }

    /// <summary>
    /// Emergency Supply window check: if the active emergency supply job is past its
    /// 12-hour expiry, complete it failed directly with an expiry log, then apply the
    /// ledger day tick for the scheduler's effects. Runs under _ctx.Gate.
    /// </summary>
    internal void CheckEmergencyExpiryLocked(int chapterDay)
    {
        var job = _ctx.State.JobBoard.ActiveJob;
        // Only EmergencySupply jobs that carry an expiry are checked; other jobs return at once.
        if (job == null || job.JobType != Chapter3JobType.EmergencySupply || job.ExpiresGameMinutes == null)
        {
            return;
        }

        // An unreadable clock holds instead of expiring, since expiry cannot be proven without a
        // reading.
        if (!_ctx.TryReadCanonicalMinutesLocked(out var minutes))
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                "clock-unreadable",
                $"Chapter 3 job {job.JobId} expiry holding: the game clock was unreadable.");
            return;
        }

        // Expiry is inclusive: with ExpiresGameMinutes 720, a reading of 719 returns and 720 fails
        // the job.
        if (minutes < job.ExpiresGameMinutes.Value)
        {
            return;
        }

        _ctx.Log($"Chapter 3 job {job.JobId} expired: the 12-hour window passed with nothing delivered.");
        // Completed with success false; unlike the delivery path, no reward is credited and no
        // post-warehouse success is counted.
        var transition = Chapter3JobScheduler.Complete(_ctx.State.JobBoard, job.JobId, false, chapterDay);
        _ctx.State = _ctx.State with { JobBoard = transition.Board, Revision = _ctx.State.Revision + 1 };
        foreach (var effect in transition.Effects)
        {
            _ctx.Log(Chapter3FeatureContext.FormatEffect(effect));
        }

        // ApplyLedgerTickLocked opens a Make-Good for each failure effect that requires one and
        // advances the ledger day; its effects are logged here.
        foreach (var ledgerEffect in ApplyLedgerTickLocked(transition.Effects, chapterDay))
        {
            _ctx.Log(Chapter3FeatureContext.FormatLedgerEffect(ledgerEffect));
        }

        // Same teardown as a completed delivery: unbind the drop, clear the hold log and drop any
        // receipt.
        DisposeDropSubscriptionsLocked();
        _ctx.LoggedDeliveryHolds.ClearAll();
        _ctx.PendingRemoval = null;
    }

    /// <summary>
    /// Checks the active package-recovery route and removes staged bricks on a positive
    /// classification, then pays, completes the job and counts it as a post-warehouse
    /// success. Returns Held (one deduplicated line) whenever the handoff could not be proven.
    /// Removal requires a verified handoff lock, subtracts the job's brick count from a fresh
    /// slot read, and persists removal confirmed BEFORE paying. Runs under _ctx.Gate.
    /// </summary>
    internal Chapter3DeliveryCheckOutcome CheckRecoveryLocked(int chapterDay)
    {
        var job = _ctx.State.JobBoard.ActiveJob;
        var recovery = job?.Recovery;
        if (job == null
            || recovery == null
            || job.JobType != Chapter3JobType.PackageRecovery
            || _ctx.DeadDropWorld == null)
        {
            return Chapter3DeliveryCheckOutcome.NoWork;
        }

        // Same hold pruning and foreign-receipt discard as the delivery check.
        PruneDeliveryHoldsLocked(job.JobId);
        if (_ctx.PendingRemoval != null && _ctx.PendingRemoval.JobId != job.JobId)
        {
            _ctx.PendingRemoval = null;
        }

        // Staging runs once; the Staged flag is saved with a Revision bump, so later passes go
        // straight to the custody check.
        if (!recovery.Staged)
        {
            if (!TryStageRecoveryLocked(recovery, out var staged, out var stageReason))
            {
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "staging",
                    $"Chapter 3 job {job.JobId} recovery holding: {stageReason}.");
                return Chapter3DeliveryCheckOutcome.Held;
            }

            _ctx.State = _ctx.State with
            {
                JobBoard = _ctx.State.JobBoard with { ActiveJob = job with { Recovery = staged } },
                Revision = _ctx.State.Revision + 1
            };
            // The local job is taken again from stored state, so later `with` copies build on the
            // staged recovery.
            job = _ctx.State.JobBoard.ActiveJob!;
            recovery = staged;
            _ctx.Log($"Chapter 3 job {job.JobId} staged {recovery.BrickCount} bricks of {recovery.ProductName} at {recovery.Pickup.Name}.");
        }

        // Custody is required before any handoff removal; while staged bricks remain at the
        // pickup, the job holds.
        if (!recovery.Custody && !CheckRecoveryCustodyLocked(job, recovery))
        {
            return Chapter3DeliveryCheckOutcome.Held;
        }

        // CheckRecoveryCustodyLocked may have replaced the active job with Custody set; re-reading
        // keeps ConfirmRecoveryRemovalLocked from copying an older job without that flag.
        job = _ctx.State.JobBoard.ActiveJob!;
        recovery = job.Recovery!;

        // Handoff removal mirrors the delivery path: reconcile a saved receipt first, then
        // classify and remove; both are skipped once RemovalConfirmed is saved.
        if (!recovery.RemovalConfirmed)
        {
            if (!TryReadSlotsLocked(recovery.Handoff.Guid, out var slots))
            {
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "handoff-unreadable",
                    $"Chapter 3 job {job.JobId} recovery holding: the handoff drop was unreadable.");
                return Chapter3DeliveryCheckOutcome.Held;
            }

            var removalConfirmedNow = false;
            if (_ctx.PendingRemoval != null)
            {
                var reconciled = ReconcilePendingRemovalLocked(job, recovery.BrickCount, slots);
                if (reconciled == Chapter3PendingRemovalOutcome.Held)
                {
                    return Chapter3DeliveryCheckOutcome.Held;
                }

                if (reconciled == Chapter3PendingRemovalOutcome.Confirmed)
                {
                    ConfirmRecoveryRemovalLocked(job);
                    removalConfirmedNow = true;
                }
                else
                {
                    _ctx.PendingRemoval = null;
                }
            }

            if (!removalConfirmedNow && !ClassifyAndRemoveHandoffLocked(job, recovery, slots))
            {
                return Chapter3DeliveryCheckOutcome.Held;
            }
        }

        // Recovery jobs are always credited; an unpaid credit retries on the next pass without
        // repeating the removal.
        if (_ctx.CreditLocked(job.Reward) != Chapter3WalletCredit.Credited)
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                "unpaid",
                $"Chapter 3 job {job.JobId} reward ${job.Reward:N0} unpaid; retrying without re-removing the bricks.");
            return Chapter3DeliveryCheckOutcome.Held;
        }

        _ctx.Log($"Chapter 3 job {job.JobId} paid ${job.Reward:N0}.");
        var transition = Chapter3JobScheduler.Complete(_ctx.State.JobBoard, job.JobId, true, chapterDay);
        _ctx.State = _ctx.State with
        {
            JobBoard = CountPostWarehouseSuccessLocked(transition.Board),
            Revision = _ctx.State.Revision + 1
        };
        foreach (var effect in transition.Effects)
        {
            _ctx.Log(Chapter3FeatureContext.FormatEffect(effect));
        }

        DisposeDropSubscriptionsLocked();
        _ctx.LoggedDeliveryHolds.ClearAll();
        _ctx.PendingRemoval = null;
        return Chapter3DeliveryCheckOutcome.Completed;
    }

    /// <summary>
    /// Proves the staged bricks were taken. It reads the pickup drop and grants custody only when
    /// the staged slot no longer holds the staged packaged product. On success it saves Custody and
    /// rebinds the close subscription; otherwise it logs one hold and returns false.
    /// </summary>
    private bool CheckRecoveryCustodyLocked(
        Chapter3ActiveJob job,
        Chapter3PackageRecovery recovery)
    {
        if (!TryReadSlotsLocked(recovery.Pickup.Guid, out var pickupSlots))
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                "pickup-unreadable",
                $"Chapter 3 job {job.JobId} recovery holding: the pickup drop was unreadable.");
            return false;
        }

        var stagedSlot = pickupSlots.SingleOrDefault(candidate => candidate.SlotIndex == recovery.StagedSlotIndex);
        // A missing staged slot is reported as unreadable rather than as taken, so custody is
        // never granted on absent data.
        if (stagedSlot == null)
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                "pickup-unreadable",
                $"Chapter 3 job {job.JobId} recovery holding: the pickup drop was unreadable.");
            return false;
        }

        // Any other content counts as zero staged bricks. Example: 2 of the staged packaged
        // product left in the slot gives 2 and holds; an empty slot or a different product gives 0
        // and grants custody.
        var stillStaged = stagedSlot.IsPackaged
            && string.Equals(stagedSlot.ProductId, recovery.ProductId, StringComparison.Ordinal)
            && string.Equals(stagedSlot.PackagingId, recovery.PackagingId, StringComparison.Ordinal)
                ? stagedSlot.Quantity
                : 0;
        if (stillStaged > 0)
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                "awaiting-pickup",
                $"Chapter 3 job {job.JobId} recovery holding: the staged bricks are still in the pickup drop.");
            return false;
        }

        _ctx.State = _ctx.State with
        {
            JobBoard = _ctx.State.JobBoard with { ActiveJob = job with { Recovery = recovery with { Custody = true } } },
            Revision = _ctx.State.Revision + 1
        };
        _ctx.Log($"Chapter 3 job {job.JobId} in custody: the staged bricks left {recovery.Pickup.Name}.");
        // With Custody set, RefreshDropSubscriptionsLocked targets the handoff drop, so later
        // closes come from there.
        RefreshDropSubscriptionsLocked();
        return true;
    }

    /// <summary>
    /// Storage handoff check: reads the handoff drop, first reconciles a saved removal
    /// receipt, then removes the exact frozen brick stack and records removal confirmed.
    /// A negative classification is a hold (rechecked on the next close or poll).
    /// Runs under _ctx.Gate.
    /// </summary>
    internal bool TryStorageHandoffLocked()
    {
        // Callers must have an active job with a StorageRun; the null-forgiving reads throw
        // otherwise.
        var job = _ctx.State.JobBoard.ActiveJob!;
        var run = job.StorageRun!;
        var route = run.Route;
        if (!TryReadSlotsLocked(route.Handoff.Guid, out var slots))
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                "handoff-unreadable",
                $"Chapter 3 job {job.JobId} storage holding: the handoff drop was unreadable.");
            return false;
        }

        // PendingSlot and PendingPreQuantity together form the storage run's saved removal
        // receipt.
        if (run.PendingSlot is int pending)
        {
            var pendingSlot = slots.SingleOrDefault(s => s.SlotIndex == pending);
            if (pendingSlot == null)
            {
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "handoff-unreadable",
                    $"Chapter 3 job {job.JobId} storage holding: the handoff slot was unreadable.");
                return false;
            }

            // Example with PendingPreQuantity 12 and BrickCount 5: a slot at 7 means the earlier
            // decrement landed, so removal is confirmed without touching the slot.
            if (pendingSlot.Quantity == run.PendingPreQuantity - route.BrickCount)
            {
                _ctx.Storage.Set(run with
                {
                    Route = route with { RemovalConfirmed = true },
                    PendingSlot = null,
                    PendingPreQuantity = null
                });
                _ctx.PendingRemoval = null;
                return true;
            }

            var pendingFingerprint = new Release1ConsignmentFingerprint(route.ProductId, route.PackagingId, route.BrickCount);
            // A slot still at 12 with the same fingerprint falls through to a fresh removal; any
            // other count or identity holds until reconciled.
            if (pendingSlot.Quantity != run.PendingPreQuantity || !pendingFingerprint.Matches(pendingSlot))
            {
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "pending-diverged",
                    $"Chapter 3 job {job.JobId} storage holding: the handoff slot diverged from the saved removal receipt; awaiting reconciliation.");
                return false;
            }
        }

        // The handoff drop is wrapped as a single ready closet so the hold-room classifier can
        // judge it; only a Held observation lets removal proceed.
        var classification = Release1HoldRoomClassifier.Classify(
            new Release1HoldRoomSnapshot(
                Release1HoldRoomReadiness.Ready,
                new[] { new Release1HoldRoomClosetSnapshot(route.Handoff.Guid, slots.Count, slots) }),
            new Release1ConsignmentFingerprint(route.ProductId, route.PackagingId, route.BrickCount),
            1,
            out _);
        // Other observations are logged once each, keyed by their name.
        if (classification != Release1HoldObservation.Held)
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                $"handoff-{classification}",
                $"Chapter 3 job {job.JobId} storage holding: the handoff stack was {classification}; waiting for the exact frozen brick count.");
            return false;
        }

        // Single expects exactly one slot that matches the fingerprint.
        var matched = slots.Single(new Release1ConsignmentFingerprint(route.ProductId, route.PackagingId, route.BrickCount).Matches);
        // run carries the receipt for the final write; TryRemoveHandoffBricksLocked itself saves
        // the job's run with the receipt before decrementing.
        run = run with { PendingSlot = matched.SlotIndex, PendingPreQuantity = matched.Quantity };
        if (!TryRemoveHandoffBricksLocked(job, route, matched.SlotIndex, matched.Quantity))
        {
            return false;
        }

        // Removal confirmed and receipt cleared in one storage write.
        _ctx.Storage.Set(run with { Route = route with { RemovalConfirmed = true }, PendingSlot = null, PendingPreQuantity = null });
        _ctx.PendingRemoval = null;
        return true;
    }

    /// <summary>
    /// Classifies the delivery drop and, on a complete verdict, removes the bricks from the
    /// matched stack using its own read quantity as the confirm base, then records removal
    /// confirmed. Any other verdict, a vanished stack, or a failed removal is a hold.
    /// Runs under _ctx.Gate.
    /// </summary>
    private bool ClassifyAndRemoveLocked(
        Chapter3ActiveJob job,
        Chapter3DeadDropDelivery delivery,
        IReadOnlyList<Release1SmallCourtesySlotSnapshot> slots)
    {
        var classification = Chapter3DeadDropDeliveryClassifier.Classify(
            slots,
            delivery.ProductId,
            delivery.PackagingId,
            delivery.BrickCount);

        // Any result that is not complete is a Chapter3DeliveryHold; its Reason goes into the hold
        // key, so each distinct reason logs once.
        if (classification is not Chapter3DeliveryComplete complete)
        {
            var hold = (Chapter3DeliveryHold)classification;
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                $"classify-{hold.Reason}",
                $"Chapter 3 job {job.JobId} delivery holding: {hold.Detail}.");
            return false;
        }

        // The classifier's slot index is looked up again in the same read; a stack smaller than
        // the brick count holds.
        var liveSnapshot = slots.SingleOrDefault(candidate => candidate.SlotIndex == complete.SlotIndex);
        if (liveSnapshot == null || liveSnapshot.Quantity < delivery.BrickCount)
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                "vanished",
                $"Chapter 3 job {job.JobId} delivery holding: the delivery slot changed between reads.");
            return false;
        }

        // The live quantity is the pre-removal base: with 10 read and 4 bricks, the confirming
        // read must show 6.
        if (!TryRemoveBricksLocked(job, delivery, complete.SlotIndex, liveSnapshot.Quantity))
        {
            return false;
        }

        ConfirmRemovalLocked(job);
        return true;
    }

    /// <summary>
    /// Recovery counterpart of ClassifyAndRemoveLocked: same classifier, a handoff- prefix on hold
    /// keys, removal through TryRemoveHandoffBricksLocked, and RemovalConfirmed saved on the job's
    /// Recovery.
    /// </summary>
    private bool ClassifyAndRemoveHandoffLocked(
        Chapter3ActiveJob job,
        Chapter3PackageRecovery recovery,
        IReadOnlyList<Release1SmallCourtesySlotSnapshot> slots)
    {
        var classification = Chapter3DeadDropDeliveryClassifier.Classify(
            slots,
            recovery.ProductId,
            recovery.PackagingId,
            recovery.BrickCount);

        if (classification is not Chapter3DeliveryComplete complete)
        {
            var hold = (Chapter3DeliveryHold)classification;
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                $"handoff-{hold.Reason}",
                $"Chapter 3 job {job.JobId} recovery holding: {hold.Detail}.");
            return false;
        }

        var liveSnapshot = slots.SingleOrDefault(candidate => candidate.SlotIndex == complete.SlotIndex);
        if (liveSnapshot == null || liveSnapshot.Quantity < recovery.BrickCount)
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                "handoff-vanished",
                $"Chapter 3 job {job.JobId} recovery holding: the handoff slot changed between reads.");
            return false;
        }

        if (!TryRemoveHandoffBricksLocked(job, recovery, complete.SlotIndex, liveSnapshot.Quantity))
        {
            return false;
        }

        ConfirmRecoveryRemovalLocked(job);
        return true;
    }

    /// <summary>
    /// Saves RemovalConfirmed on the job's Recovery with a Revision bump and drops the receipt,
    /// which the saved flag replaces; job.Recovery must be non-null.
    /// </summary>
    private void ConfirmRecoveryRemovalLocked(Chapter3ActiveJob job)
    {
        _ctx.State = _ctx.State with
        {
            JobBoard = _ctx.State.JobBoard with
            {
                ActiveJob = job with
                {
                    Recovery = job.Recovery! with { RemovalConfirmed = true }
                }
            },
            Revision = _ctx.State.Revision + 1
        };
        _ctx.PendingRemoval = null;
    }

    /// <summary>
    /// Delivery counterpart: the same write on job.Delivery, which must be non-null.
    /// </summary>
    private void ConfirmRemovalLocked(Chapter3ActiveJob job)
    {
        _ctx.State = _ctx.State with
        {
            JobBoard = _ctx.State.JobBoard with
            {
                ActiveJob = job with
                {
                    Delivery = job.Delivery! with { RemovalConfirmed = true }
                }
            },
            Revision = _ctx.State.Revision + 1
        };
        _ctx.PendingRemoval = null;
    }

    /// <summary>
    /// Receipt saved while a decrement is unproven: the job, the slot, and the quantity read before
    /// removal. Reconciliation compares a fresh read against PreQuantity minus the job's brick
    /// count.
    /// </summary>
    internal sealed record Chapter3PendingRemoval(int JobId, int SlotIndex, int PreQuantity);

    /// <summary>
    /// Reconcile verdicts: Confirmed when the decrement landed, Retry when the slot is untouched,
    /// Held for anything else.
    /// </summary>
    private enum Chapter3PendingRemovalOutcome
    {
        Confirmed,
        Retry,
        Held
    }

    private Chapter3PendingRemovalOutcome ReconcilePendingRemovalLocked(
        Chapter3ActiveJob job,
        int brickCount,
        IReadOnlyList<Release1SmallCourtesySlotSnapshot> slots)
    {
        // Called only when a receipt is present.
        var pending = _ctx.PendingRemoval!;
        var slot = slots.SingleOrDefault(candidate => candidate.SlotIndex == pending.SlotIndex);
        // Example with PreQuantity 10 and brick count 4: a slot at 6 is Confirmed.
        if (slot != null && slot.Quantity == pending.PreQuantity - brickCount)
        {
            _ctx.Log($"Chapter 3 job {job.JobId} removal confirmed on re-read: slot {pending.SlotIndex} holds {slot.Quantity}.");
            return Chapter3PendingRemovalOutcome.Confirmed;
        }

        // A slot still at 10 is Retry; the caller discards the receipt and classifies afresh.
        if (slot != null && slot.Quantity == pending.PreQuantity)
        {
            return Chapter3PendingRemovalOutcome.Retry;
        }

        // Any other count, such as 8, or a missing slot holds, so neither a second removal nor
        // payment happens.
        ReportDeliveryHoldOnceLocked(
            job.JobId,
            "pending-diverged",
            $"Chapter 3 job {job.JobId} delivery holding: the pending removal slot changed unexpectedly; the reward waits.");
        return Chapter3PendingRemovalOutcome.Held;
    }

    /// <summary>
    /// Removes the verified brick count from the classified stack under one held lock:
    /// lock, decrement, re-read to confirm, release — never a second decrement. A rejected
    /// or ambiguous decrement, a fault, or a mismatched confirm is a hold; a verified
    /// decrement returns true (the caller advances only after its own durable write).
    /// </summary>
    private bool TryRemoveBricksLocked(
        Chapter3ActiveJob job,
        Chapter3DeadDropDelivery delivery,
        int slotIndex,
        int preQuantity)
    {
        // A lock already held on another slot, or a lock the world will not grant, is a hold.
        if (!TryAcquireSlotLockLocked(delivery.DropGuid, slotIndex))
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                "lock",
                $"Chapter 3 job {job.JobId} delivery holding: the delivery slot is busy.");
            return false;
        }

        try
        {
            Release1SmallCourtesyWorldMutationStatus decrement;
            try
            {
                decrement = _ctx.DeadDropWorld.TryChangeSlotQuantity(
                    delivery.DropGuid,
                    slotIndex,
                    -delivery.BrickCount);
            }
            catch
            {
                // A throwing decrement may still have landed, so a receipt with the read quantity
                // is saved for the next pass to reconcile.
                _ctx.PendingRemoval = new Chapter3PendingRemoval(job.JobId, slotIndex, preQuantity);
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "removal-fault",
                    $"Chapter 3 job {job.JobId} delivery holding: the removal faulted; will reconcile on the next pass.");
                return false;
            }

            if (decrement == Release1SmallCourtesyWorldMutationStatus.Ambiguous)
            {
                _ctx.PendingRemoval = new Chapter3PendingRemoval(job.JobId, slotIndex, preQuantity);
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "removal-ambiguous",
                    $"Chapter 3 job {job.JobId} delivery holding: the removal was ambiguous; will reconcile on the next pass.");
                return false;
            }

            // Other non-Applied statuses save no receipt, so the next pass classifies afresh.
            if (decrement != Release1SmallCourtesyWorldMutationStatus.Applied)
            {
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    $"removal-{decrement}",
                    $"Chapter 3 job {job.JobId} delivery holding: the removal was {decrement.ToString().ToLowerInvariant()}; the bricks stay yours.");
                return false;
            }

            // The confirming read must show exactly preQuantity minus the brick count; a missing
            // slot or any other count saves a receipt, so the next pass reconciles instead of
            // decrementing again.
            if (!TryReadSlotLocked(delivery.DropGuid, slotIndex, out var confirmed)
                || confirmed.Quantity != preQuantity - delivery.BrickCount)
            {
                _ctx.PendingRemoval = new Chapter3PendingRemoval(job.JobId, slotIndex, preQuantity);
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "post-mismatch",
                    $"Chapter 3 job {job.JobId} delivery holding: the removal could not be verified; will reconcile on the next pass.");
                return false;
            }

            _ctx.Log($"Chapter 3 job {job.JobId} removed {delivery.BrickCount} bricks from {delivery.DropName} slot {slotIndex}.");
            return true;
        }
        finally
        {
            // Once acquired, the lock is released on every path, including the early hold returns.
            ReleaseSlotLockLocked();
        }
    }

    /// <summary>
    /// Handoff version of TryRemoveBricksLocked, used by recovery and storage routes; it also keeps
    /// the storage run's receipt in step with the decrement.
    /// </summary>
    private bool TryRemoveHandoffBricksLocked(
        Chapter3ActiveJob job,
        Chapter3PackageRecovery recovery,
        int slotIndex,
        int preQuantity)
    {
        if (!TryAcquireSlotLockLocked(recovery.Handoff.Guid, slotIndex))
        {
            ReportDeliveryHoldOnceLocked(
                job.JobId,
                "lock",
                $"Chapter 3 job {job.JobId} recovery holding: the handoff slot is busy.");
            return false;
        }

        try
        {
            // For a storage run, the receipt is written to storage before the decrement, so
            // TryStorageHandoffLocked can reconcile if no confirmation follows.
            if (job.StorageRun is { } receiptRun)
            {
                _ctx.Storage.Set(receiptRun with { PendingSlot = slotIndex, PendingPreQuantity = preQuantity });
            }

            Release1SmallCourtesyWorldMutationStatus decrement;
            try
            {
                decrement = _ctx.DeadDropWorld.TryChangeSlotQuantity(
                    recovery.Handoff.Guid,
                    slotIndex,
                    -recovery.BrickCount);
            }
            catch
            {
                _ctx.PendingRemoval = new Chapter3PendingRemoval(job.JobId, slotIndex, preQuantity);
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "removal-fault",
                    $"Chapter 3 job {job.JobId} recovery holding: the removal faulted; will reconcile on the next pass.");
                return false;
            }

            if (decrement == Release1SmallCourtesyWorldMutationStatus.Ambiguous)
            {
                _ctx.PendingRemoval = new Chapter3PendingRemoval(job.JobId, slotIndex, preQuantity);
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "removal-ambiguous",
                    $"Chapter 3 job {job.JobId} recovery holding: the removal was ambiguous; will reconcile on the next pass.");
                return false;
            }

            // Rejected clears the storage receipt, so the next storage pass skips reconciliation
            // and classifies afresh.
            if (decrement == Release1SmallCourtesyWorldMutationStatus.Rejected && job.StorageRun is { } run)
            {
                _ctx.Storage.Set(run with { PendingSlot = null, PendingPreQuantity = null });
            }

            if (decrement != Release1SmallCourtesyWorldMutationStatus.Applied)
            {
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    $"removal-{decrement}",
                    $"Chapter 3 job {job.JobId} recovery holding: the removal was {decrement.ToString().ToLowerInvariant()}; the bricks stay in the drop.");
                return false;
            }

            if (!TryReadSlotLocked(recovery.Handoff.Guid, slotIndex, out var confirmed)
                || confirmed.Quantity != preQuantity - recovery.BrickCount)
            {
                _ctx.PendingRemoval = new Chapter3PendingRemoval(job.JobId, slotIndex, preQuantity);
                ReportDeliveryHoldOnceLocked(
                    job.JobId,
                    "post-mismatch",
                    $"Chapter 3 job {job.JobId} recovery holding: the removal could not be verified; will reconcile on the next pass.");
                return false;
            }

            _ctx.Log($"Chapter 3 job {job.JobId} removed {recovery.BrickCount} bricks from {recovery.Handoff.Name} slot {slotIndex}.");
            return true;
        }
        finally
        {
            ReleaseSlotLockLocked();
        }
    }

    /// <summary>
    /// Reads one drop's slots as a validated array. It fails when the status is not Applied, the
    /// read is null, an entry is null or fails Validate, two entries share a SlotIndex, or anything
    /// throws. On failure, slots is an empty array.
    /// </summary>
    internal bool TryReadSlotsLocked(string deadDropGuid, out IReadOnlyList<Release1SmallCourtesySlotSnapshot> slots)
    {
        slots = Array.Empty<Release1SmallCourtesySlotSnapshot>();
        try
        {
            if (_ctx.DeadDropWorld.TryReadDeadDropSlots(deadDropGuid, out var read) != Release1SmallCourtesyWorldMutationStatus.Applied
                || read == null)
            {
                return false;
            }

            // Materialized once, so validation and every caller see the same snapshot set.
            var materialized = read.ToArray();
            foreach (var snapshot in materialized)
            {
                if (snapshot == null)
                {
                    return false;
                }

                snapshot.Validate();
            }

            // Rejecting duplicate indices keeps each SingleOrDefault by SlotIndex in this class
            // from throwing.
            if (materialized.Select(slot => slot.SlotIndex).Distinct().Count() != materialized.Length)
            {
                return false;
            }

            slots = materialized;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the drop and picks one slot; returns false when the read fails or the index is absent.
    /// </summary>
    private bool TryReadSlotLocked(string deadDropGuid, int slotIndex, out Release1SmallCourtesySlotSnapshot slot)
    {
        slot = null!;
        if (!TryReadSlotsLocked(deadDropGuid, out var slots))
        {
            return false;
        }

        slot = slots.SingleOrDefault(candidate => candidate.SlotIndex == slotIndex)!;
        return slot != null;
    }

    /// <summary>
    /// Takes the world lock on one slot and records it in the context. Only one slot lock is
    /// tracked at a time: if one is already recorded, the call succeeds only for that same drop and
    /// slot, without calling the world again.
    /// </summary>
    private bool TryAcquireSlotLockLocked(string deadDropGuid, int slotIndex)
    {
        if (_ctx.LockedDropGuid != null)
        {
            return string.Equals(_ctx.LockedDropGuid, deadDropGuid, StringComparison.Ordinal)
                && _ctx.LockedSlotIndex == slotIndex;
        }

        // Recorded before the world call, so ReleaseSlotLockLocked can reach the slot if the call
        // is ambiguous or throws.
        _ctx.LockedDropGuid = deadDropGuid;
        _ctx.LockedSlotIndex = slotIndex;
        try
        {
            var status = _ctx.DeadDropWorld.TrySetSlotLocked(deadDropGuid, slotIndex, true);
            if (status != Release1SmallCourtesyWorldMutationStatus.Applied)
            {
                // An ambiguous lock may have taken effect, so it is released through the world;
                // other failures just forget the record.
                if (status == Release1SmallCourtesyWorldMutationStatus.Ambiguous)
                {
                    ReleaseSlotLockLocked();
                }
                else
                {
                    _ctx.LockedDropGuid = null;
                    _ctx.LockedSlotIndex = -1;
                }

                return false;
            }

            return true;
        }
        catch
        {
            // A throw is treated like an ambiguous result.
            ReleaseSlotLockLocked();
            return false;
        }
    }

    /// <summary>
    /// Best-effort cleanup after a failed recovery job: removes up to the job's brick count
    /// of the staged product from the staged pickup slot — never a blind clear, never more
    /// than the read found. Runs under _ctx.Gate.
    /// </summary>
    internal void CleanupRecoveryLocked(int jobId, Chapter3PackageRecovery recovery)
    {
        // Nothing staged means nothing to clean; a negative StagedSlotIndex marks no slot.
        if (_ctx.DeadDropWorld == null || !recovery.Staged || recovery.StagedSlotIndex < 0)
        {
            return;
        }

        if (!TryReadSlotsLocked(recovery.Pickup.Guid, out var pickupSlots))
        {
            _ctx.Log($"Chapter 3 job {jobId} cleanup skipped: the pickup drop was unreadable.");
            return;
        }

        var stagedSlot = pickupSlots.SingleOrDefault(candidate => candidate.SlotIndex == recovery.StagedSlotIndex);
        // Only a packaged stack of the staged product and packaging counts; anything else reads as
        // zero.
        var atStaged = stagedSlot != null
            && stagedSlot.IsPackaged
            && string.Equals(stagedSlot.ProductId, recovery.ProductId, StringComparison.Ordinal)
            && string.Equals(stagedSlot.PackagingId, recovery.PackagingId, StringComparison.Ordinal) ? stagedSlot.Quantity : 0;
        // Example with brick count 5: a slot holding 3 matching removes 3, one holding 8 removes
        // 5, and one holding something else gives 0, so nothing is touched.
        var toRemove = Math.Min(atStaged, recovery.BrickCount);
        if (toRemove <= 0)
        {
            _ctx.Log($"Chapter 3 job {jobId} cleanup: nothing to remove from {recovery.Pickup.Name}.");
            return;
        }

        Release1SmallCourtesyWorldMutationStatus status;
        try
        {
            // A single decrement with no slot lock and no confirming re-read; the outcome is only
            // logged.
            status = _ctx.DeadDropWorld.TryChangeSlotQuantity(
                recovery.Pickup.Guid,
                recovery.StagedSlotIndex,
                -toRemove);
        }
        catch (Exception exception)
        {
            _ctx.Log($"Chapter 3 job {jobId} cleanup faulted: {exception.GetType().Name}.");
            return;
        }

        _ctx.Log(status == Release1SmallCourtesyWorldMutationStatus.Applied
            ? $"Chapter 3 job {jobId} cleaned {toRemove} staged bricks from {recovery.Pickup.Name}."
            : $"Chapter 3 job {jobId} cleanup was {status.ToString().ToLowerInvariant()}.");
    }

    /// <summary>
    /// Failure cleanup for a storage route's pickup. It removes up to BrickCount from slots that
    /// MatchesIdentity accepts, lowest index first. Each decrement is confirmed by re-read, and the
    /// loop stops at the first non-Applied status, mismatch or fault.
    /// </summary>
    internal void CleanupStorageLocked(int jobId, Chapter3PackageRecovery route)
    {
        if (!route.Staged)
        {
            return;
        }

        if (!TryReadSlotsLocked(route.Pickup.Guid, out var pickupSlots))
        {
            _ctx.Log($"Chapter 3 job {jobId} cleanup skipped: the pickup drop was unreadable.");
            return;
        }

        var remaining = route.BrickCount;
        var identity = new Release1ConsignmentFingerprint(route.ProductId, route.PackagingId, route.BrickCount);
        foreach (var slot in pickupSlots.Where(identity.MatchesIdentity).OrderBy(s => s.SlotIndex))
        {
            // Example: 10 bricks over matching slots 0 with 4 and 2 with 9 removes 4, then 6;
            // remaining reaches 0 and the next slot breaks the loop.
            var amount = Math.Min(remaining, slot.Quantity);
            if (amount <= 0)
            {
                break;
            }

            try
            {
                var status = _ctx.DeadDropWorld.TryChangeSlotQuantity(route.Pickup.Guid, slot.SlotIndex, -amount);
                _ctx.Log($"Chapter 3 storage job {jobId} pickup cleanup slot {slot.SlotIndex}: {status}.");
                if (status != Release1SmallCourtesyWorldMutationStatus.Applied)
                {
                    break;
                }

                // Confirmed against the count read before the loop: slot 2 read 9, and removing 6
                // must leave 3.
                if (!TryReadSlotLocked(route.Pickup.Guid, slot.SlotIndex, out var confirmed)
                    || confirmed.Quantity != slot.Quantity - amount)
                {
                    _ctx.Log($"Chapter 3 storage job {jobId} pickup cleanup could not be verified; stopped.");
                    break;
                }

                remaining -= amount;
            }
            catch
            {
                _ctx.Log($"Chapter 3 storage job {jobId} pickup cleanup unreadable; stopped.");
                break;
            }
        }
    }

    /// <summary>
    /// Releases the recorded lock through the world and forgets it only when the world reports
    /// Applied. Otherwise the record stays, so a later call retries and TryAcquireSlotLockLocked
    /// keeps refusing other slots.
    /// </summary>
    internal void ReleaseSlotLockLocked()
    {
        // Nothing is recorded; -1 is the unset slot index.
        if (_ctx.LockedDropGuid == null || _ctx.LockedSlotIndex < 0)
        {
            return;
        }

        try
        {
            var status = _ctx.DeadDropWorld.TrySetSlotLocked(_ctx.LockedDropGuid, _ctx.LockedSlotIndex, false);
            if (status != Release1SmallCourtesyWorldMutationStatus.Applied)
            {
                return;
            }

            _ctx.LockedDropGuid = null;
            _ctx.LockedSlotIndex = -1;
        }
        catch
        {
            // The slot lock owns world state; keep ownership until a later release can prove it cleared.
        }
    }

    /// <summary>
    /// (Re)subscribes to the close event of the active job's current drop: the delivery
    /// drop for harbor and emergency-supply work, otherwise the recovery or storage route's
    /// pickup drop until custody and its handoff drop after. Idempotent for an unchanged
    /// target. Runs under _ctx.Gate.
    /// </summary>
    internal void RefreshDropSubscriptionsLocked()
    {
        // A null State yields no job, which leads to unbinding below.
        var job = _ctx.State?.JobBoard.ActiveJob;
        string? targetGuid = null;
        if (_ctx.DeadDropWorld != null && job != null)
        {
            if ((job.JobType == Chapter3JobType.DeadDrop || job.JobType == Chapter3JobType.EmergencySupply)
                && job.Delivery != null)
            {
                targetGuid = job.Delivery.DropGuid;
            }
            else if (job.JobType == Chapter3JobType.PackageRecovery
                && job.Recovery is { } recovery)
            {
                // Recovery watches the pickup until custody is saved, then the handoff.
                targetGuid = recovery.Custody ? recovery.Handoff.Guid : recovery.Pickup.Guid;
            }
            else if (job.StorageRun is { } storageRun)
            {
                targetGuid = storageRun.Route.Custody ? storageRun.Route.Handoff.Guid : storageRun.Route.Pickup.Guid;
            }
        }

        // An unchanged target with a live subscription returns without subscribing again.
        if (_ctx.DropSubscription != null && string.Equals(_ctx.BoundDropGuid, targetGuid, StringComparison.Ordinal))
        {
            return;
        }

        // Any old binding is dropped first, so a null target or a failed subscribe leaves the
        // feature unbound.
        DisposeDropSubscriptionsLocked();
        var world = _ctx.DeadDropWorld;
        if (world == null || targetGuid == null)
        {
            return;
        }

        // The subscription must be Applied and bound to the requested drop, or it is disposed and
        // nothing is recorded; a throw also leaves no binding, so the next refresh subscribes
        // again.
        try
        {
            if (world.TrySubscribeDeadDropClosed(targetGuid, _onDeadDropClosed, out var subscription) != Release1SmallCourtesyWorldMutationStatus.Applied
                || subscription == null
                || !string.Equals(subscription.DeadDropGuid, targetGuid, StringComparison.Ordinal))
            {
                try { subscription?.Dispose(); } catch { }
                return;
            }

            _ctx.BoundDropGuid = targetGuid;
            _ctx.DropSubscription = subscription;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the context's references before disposing, so even a throwing Dispose leaves no
    /// binding and the next refresh subscribes anew.
    /// </summary>
    internal void DisposeDropSubscriptionsLocked()
    {
        var subscription = _ctx.DropSubscription;
        _ctx.DropSubscription = null;
        _ctx.BoundDropGuid = null;
        try
        {
            subscription?.Dispose();
        }
        catch
        {
            // A throwing disposal cannot keep a subscription alive past its release.
        }
    }

    /// <summary>
    /// The hold key joins job id and key with a colon, for example "42:unreadable";
    /// LoggedDeliveryHolds logs each key's line once.
    /// </summary>
    private void ReportDeliveryHoldOnceLocked(int jobId, string key, string line)
    {
        _ctx.LoggedDeliveryHolds.Report($"{jobId}:{key}", line);
    }

    private void PruneDeliveryHoldsLocked(int jobId)
    {
        // The colon matters: for job 4, the prefix "4:" keeps "4:lock" but drops "42:lock".
        _ctx.LoggedDeliveryHolds.ClearWhere(entry => !entry.StartsWith($"{jobId}:", StringComparison.Ordinal));
    }

    internal Chapter3JobBoard CountPostWarehouseSuccessLocked(Chapter3JobBoard board)
    {
        // Only a purchased warehouse offer counts; a null state or offer returns the board
        // unchanged, while a purchase turns a count of 3 into 4.
        if (_ctx.State?.WarehouseOffer?.Purchased != true)
        {
            return board;
        }

        return board with
        {
            SuccessfulJobsSinceWarehousePurchase = board.SuccessfulJobsSinceWarehousePurchase + 1
        };
    }

    /// <summary>
    /// Shared ledger day tick for the job-settlement paths. Opens the Make-Good
    /// entries for failed required jobs the scheduler reported, then advances the
    /// ledger day tick. The caller owns logging. Runs under _ctx.Gate.
    /// </summary>
    internal List<Chapter3MakeGoodEffect> ApplyLedgerTickLocked(
        IReadOnlyList<Chapter3JobEffect> schedulerEffects,
        int? chapterDay)
    {
        var effects = new List<Chapter3MakeGoodEffect>();
        // Without a chapter day, nothing is opened or ticked and the state is left untouched.
        if (chapterDay == null)
        {
            return effects;
        }

        var ledger = _ctx.State!.Ledger;
        // Each required Make-Good effect is folded into the running ledger in order, so each
        // opening sees the ones before it.
        foreach (var effect in schedulerEffects.OfType<Chapter3MakeGoodRequiredEffect>())
        {
            var transition = Chapter3MakeGoods.OpenForFailedJob(
                ledger, effect.JobId, effect.JobType, effect.ReferenceAmount, chapterDay.Value);
            ledger = transition.Ledger;
            effects.AddRange(transition.Effects);
        }

        // The day tick runs on the folded ledger and is stored in a single state write; Revision
        // is not changed here.
        var tick = Chapter3MakeGoods.OnDayTick(ledger, chapterDay.Value);
        _ctx.State = _ctx.State with { Ledger = tick.Ledger };
        effects.AddRange(tick.Effects);
        return effects;
    }
}
