/*
 * Runs a storage job end to end. An offer is frozen into a brick recovery route and accepted by
 * staging bricks in the pickup dead drop. After that, each host poll tracks custody, a timed hold
 * in an HQ player closet, the handoff and the wallet payout. Progress lives in the context's
 * immutable State record, which is replaced with Revision bumped on each change. Slot reads,
 * staging, handoff, cleanup and drop subscriptions go through the delivery feature. QA commands
 * may be queued at any time but only take effect when Poll drains them, and every entry point
 * first checks Ready.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Chapter3;

internal sealed class Chapter3StorageFeature
{
    private readonly Chapter3FeatureContext _ctx;
    private readonly Chapter3DeliveryFeature _delivery;
    /// <summary>
    /// QA commands waiting for the next Poll; a concurrent queue because Queue can run outside the
    /// poll.
    /// </summary>
    private readonly ConcurrentQueue<string> _qa = new();
    internal Chapter3StorageFeature(Chapter3FeatureContext ctx, Chapter3DeliveryFeature delivery) { _ctx = ctx; _delivery = delivery; }
    /// <summary>
    /// Discards queued QA commands so none of them lands on freshly loaded state.
    /// </summary>
    internal void ClearQaForLoad() { while (_qa.TryDequeue(out _)) { } }
    internal bool Ready()
    {
        // Ready requires an undisposed, Active runtime, Active saved state, and a host context
        // read that is Ready for the same player id; any exception from that read counts as not
        // ready.
        if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null || _ctx.State.Phase != Chapter3Phase.Active) return false;
        try { return _ctx.Context.TryRead(out var snap) == Release1StoryHostContextReadStatus.Ready && snap.PlayerId == _ctx.State.PlayerId; } catch { return false; }
    }
    /// <summary>
    /// Returns null when no room reader is set or the reader throws.
    /// </summary>
    private Release1HoldRoomSnapshot ReadRoom() { try { return _ctx.StorageRoomReader?.Invoke(); } catch { return null; } }
    internal bool TryFreezeOffer(Chapter3JobOffer offer, out Chapter3JobOffer frozen)
    {
        // frozen starts as the input offer, so a refusal hands back the offer unchanged.
        frozen = offer; if (!Ready() || _ctx.DeadDropWorld is not { } world) return false;
        try
        {
            var room = ReadRoom();
            if (room is null || room.Readiness != Release1HoldRoomReadiness.Ready) return false;
            // Anything Validate throws lands in the catch below and refuses the offer.
            room.Validate();
            // Every player closet must actually be enumerated.
            if (!Chapter3StorageRun.PlayerClosetIds.All(id => room.Closets.Any(c => c.ClosetGuid == id))) return false;
            if (world.TryReadProducts(out var products) != Release1SmallCourtesyWorldReadStatus.Ready ||
                world.TryReadDeadDrops(out var drops) != Release1SmallCourtesyWorldReadStatus.Ready ||
                world.TryReadPackaging(Release1SmallCourtesyPackageKind.Brick, out var packaging) != Release1SmallCourtesyWorldReadStatus.Ready)
                return false;
            // The freeze key joins the player id and offer id, and the brick count is derived from
            // the reward.
            if (!Chapter3PackageRecoveryFreeze.TryFreeze(
                    products, drops, packaging,
                    $"chapter3-storage|{_ctx.State.PlayerId}|{offer.OfferId}",
                    Chapter3JobTuning.BricksForReward(offer.Reward), out var route, out _))
                return false;
            // The frozen offer becomes a storage job: product and shutdown fields are cleared and
            // the hold length is derived from the reward.
            frozen = offer with
            {
                JobType = Chapter3JobType.TemporaryStorageSafehouse, ProductId = null, ProductName = null, Shutdown = null,
                StorageRun = new Chapter3StorageRun(route, Chapter3StorageRun.HoldForReward(offer.Reward)),
            };
            frozen.StorageRun.Validate(frozen.Reward, offered: true);
            return true;
        }
        catch { return false; }
    }
    internal bool TryAccept(Chapter3JobOffer offer, out Chapter3StorageRun run)
    {
        run = null;
        // Acceptance rechecks the live world against the route frozen at offer time before
        // anything is staged.
        if (!Ready() || offer.StorageRun is not { } requested || _ctx.DeadDropWorld is not { } world) return false;
        try
        {
            var observation = Chapter3StorageRun.Observe(ReadRoom(), requested, out _);
            // Only RoomNotReady blocks acceptance; the bricks need not be stowed yet.
            if (observation == Release1HoldObservation.RoomNotReady || !_ctx.TryReadCanonicalMinutesLocked(out _) ||
                world.TryReadProducts(out var products) != Release1SmallCourtesyWorldReadStatus.Ready ||
                world.TryReadDeadDrops(out var drops) != Release1SmallCourtesyWorldReadStatus.Ready ||
                world.TryReadPackaging(Release1SmallCourtesyPackageKind.Brick, out var packaging) != Release1SmallCourtesyWorldReadStatus.Ready) return false;
            var route = requested.Route;
            // The product must still be discovered and the packaging unchanged, the pickup guid
            // must match exactly one drop, and the handoff guid exactly one empty drop.
            if (!products.Any(p => p.IsDiscovered && p.ProductId == route.ProductId) ||
                packaging.PackagingId != route.PackagingId ||
                drops.Count(d => d.Guid == route.Pickup.Guid) != 1 ||
                drops.Count(d => d.Guid == route.Handoff.Guid && d.IsEmpty) != 1) return false;
            if (!_delivery.TryReadSlotsLocked(route.Pickup.Guid, out var pickup) || !_delivery.TryReadSlotsLocked(route.Handoff.Guid, out var handoff)) return false;
            // A handoff holding any stack is never this offer's content; refuse to stage.
            if (handoff.Any(s => s.Quantity > 0)) return false;
            var bricks = pickup.Where(s => s.Quantity > 0).ToArray();
            var expected = Fingerprint(route);
            // The pickup may be empty or hold exactly one stack in slot 0 that matches the route's
            // fingerprint; any other layout is refused.
            if (bricks.Length > 0 && (bricks.Length != 1 || bricks[0].SlotIndex != 0 || !expected.Matches(bricks[0]))) return false;
            if (!_delivery.TryStageRecoveryLocked(route, out var staged, out _)) return false;
            // The accepted run keeps the requested fields but carries the staged route.
            run = requested with { Route = staged };
            return true;
        }
        catch { return false; }
    }
    internal Chapter3DeliveryFeature.Chapter3DeliveryCheckOutcome Poll(int chapterDay)
    {
        if (!Ready()) return Chapter3DeliveryFeature.Chapter3DeliveryCheckOutcome.NoWork;
        while (_qa.TryDequeue(out var command)) ApplyQa(command, chapterDay);
        if (!Ready() || _ctx.State.JobBoard.ActiveJob is not { StorageRun: { } run } job) return Chapter3DeliveryFeature.Chapter3DeliveryCheckOutcome.NoWork;
        // Forgets hold keys logged for any other job id.
        _ctx.LoggedDeliveryHolds.ClearWhere(entry => !entry.StartsWith($"{job.JobId}:", System.StringComparison.Ordinal));
        if (_ctx.DeadDropWorld is null) return Hold(job.JobId, "world-unreadable", "the dead-drop world is unavailable");
        if (!_ctx.TryReadCanonicalMinutesLocked(out var now)) return Hold(job.JobId, "clock-unreadable", "the game clock was unreadable");
        var route = run.Route;
        if (!route.Staged) return Hold(job.JobId, "staging", "the pickup bricks have not been staged");
        // Custody is granted once the staged slot is readable and no stack matching the route's
        // identity remains in the pickup, which means the player took the bricks.
        if (!route.Custody)
        {
            if (!_delivery.TryReadSlotsLocked(route.Pickup.Guid, out var pickup) || !pickup.Any(s => s.SlotIndex == route.StagedSlotIndex)) return Hold(job.JobId, "pickup-unreadable", "the pickup drop was unreadable");
            if (pickup.Any(Fingerprint(route).MatchesIdentity)) return Hold(job.JobId, "awaiting-pickup", "the staged bricks are still in the pickup drop");
            run = run with { Route = route with { Custody = true } };
            Set(run);
            _delivery.RefreshDropSubscriptionsLocked();
        }

        if (!run.Released)
        {
            // Held maps to Clean, Missing to Breached and every other observation to Unknown; the
            // window decision then combines these with the stow time, the breach start and the
            // hold length.
            var observation = Chapter3StorageRun.Observe(ReadRoom(), run, out string closet);
            switch (Release1ConditionWindow.Decide(
                observation switch { Release1HoldObservation.Held => Release1WindowObservation.Clean, Release1HoldObservation.Missing => Release1WindowObservation.Breached, _ => Release1WindowObservation.Unknown },
                new Release1WindowProgress(run.StowedAt, run.MissingSince, run.Released),
                now, new Release1WindowProfile(run.HoldMinutes, 60d, Release1WindowHealPolicy.HealBeforeElapse)))
            {
                // OpenWindow starts the hold clock now and records the closet that holds the
                // stack.
                case Release1WindowDecision.OpenWindow: run = run with { StowedAt = now, ClosetGuid = closet, MissingSince = null }; break;
                case Release1WindowDecision.ClearBreach: run = run with { MissingSince = null, ClosetGuid = closet }; break;
                // RecordBreach stamps when the stack went missing without moving the stow time.
                case Release1WindowDecision.RecordBreach: run = run with { MissingSince = now }; break;
                case Release1WindowDecision.Elapsed: run = run with { Released = true, ClosetGuid = closet, MissingSince = null }; break;
                // A failed window fails the job at once.
                case Release1WindowDecision.Fail: Fail(chapterDay); return Chapter3DeliveryFeature.Chapter3DeliveryCheckOutcome.Held;
                // Undecided polls still refresh the closet guid while the stack is seen held.
                default: if (observation == Release1HoldObservation.Held) run = run with { ClosetGuid = closet }; break;
            }
            // Set does nothing when the run is unchanged, so polls with nothing new leave Revision
            // alone.
            Set(run);
            // The hold key includes the observation, so each change of observation is reported
            // under its own key.
            if (!run.Released) return Hold(job.JobId, $"room-{observation}", observation switch { Release1HoldObservation.Held => "the HQ custody hold has not elapsed", Release1HoldObservation.Missing => "the whole stack is missing from HQ player closets; awaiting stow or breach confirmation", _ => $"the HQ player closet read was {observation}; custody cannot be verified" });
        }
        _delivery.RefreshDropSubscriptionsLocked();
        // The handoff is tried only until removal is confirmed; a retry after a payout failure
        // skips it.
        if (!run.Route.RemovalConfirmed && !_delivery.TryStorageHandoffLocked()) return Chapter3DeliveryFeature.Chapter3DeliveryCheckOutcome.Held;
        // Re-reads the run because the handoff may have replaced it in State; the local copy would
        // drop those changes.
        run = _ctx.State.JobBoard.ActiveJob.StorageRun;
        // The job completes only after payment succeeds; otherwise it stays active and the next
        // poll retries the payout.
        if (!TryPay(run, job.JobId, job.Reward)) return Chapter3DeliveryFeature.Chapter3DeliveryCheckOutcome.Held;
        var transition = Chapter3JobScheduler.Complete(_ctx.State.JobBoard, job.JobId, true, chapterDay);
        // The completed board also goes through the delivery feature's post-warehouse success
        // count before it is saved.
        _ctx.State = _ctx.State with { JobBoard = _delivery.CountPostWarehouseSuccessLocked(transition.Board), Revision = _ctx.State.Revision + 1L };
        _delivery.DisposeDropSubscriptionsLocked(); _ctx.PendingRemoval = null;
        _ctx.LoggedDeliveryHolds.ClearAll(); _ctx.Log($"Chapter 3 storage job {job.JobId} paid ${job.Reward:N0} and completed.");
        return Chapter3DeliveryFeature.Chapter3DeliveryCheckOutcome.Completed;
    }
    /// <summary>
    /// Logs a hold under the key "jobId:key" and reports Held.
    /// </summary>
    private Chapter3DeliveryFeature.Chapter3DeliveryCheckOutcome Hold(int jobId, string key, string reason) { _ctx.LoggedDeliveryHolds.Report($"{jobId}:{key}", $"Chapter 3 job {jobId} storage holding: {reason}."); return Chapter3DeliveryFeature.Chapter3DeliveryCheckOutcome.Held; }
    /// <summary>
    /// Crediting is idempotent through CreditBefore. Example: with a saved 100 and a reward of 50,
    /// a cash of 150 counts as paid, a cash of 100 credits again, and any other cash holds as
    /// diverged.
    /// </summary>
    private bool TryPay(Chapter3StorageRun run, int jobId, int reward)
    {
        bool Unpaid(string key, string reason) { Hold(jobId, key, $"reward ${reward:N0} unpaid; {reason}"); return false; }
        if (_ctx.DeadDropWorld is not IWalletWorld wallet) return Unpaid("wallet-unavailable", "the wallet world is unavailable");
        try
        {
            // Negative, non-finite or unreadable balances refuse payment before anything is
            // written.
            if (wallet.TryReadCashBalance(out float cash) != Release1SmallCourtesyWorldReadStatus.Ready || !float.IsFinite(cash) || cash < 0f) return Unpaid("wallet-unreadable", "the cash balance was unreadable");
            if (run.CreditBefore is double before)
            {
                // Both sides are compared as float, because the saved receipt is a double and the
                // wallet balance is a float.
                if (cash == (float)(before + reward)) return true;
                if (cash != (float)before) return Unpaid("credit-diverged", "the cash balance diverged from the saved credit receipt; awaiting reconciliation");
            }
            // Persist the pre-credit receipt BEFORE the single balance write: a
            // host death after a successful credit then re-sees the exact
            // before+reward match above instead of crediting the reward twice.
            Set(run with { CreditBefore = cash });
            var result = _ctx.CreditLocked(reward);
            // Any credit result other than Credited is logged under a result-specific key and
            // retried on a later poll.
            return result == Chapter3WalletCredit.Credited || Unpaid($"credit-{result}", $"credit was {result.ToString().ToLowerInvariant()}; retrying without re-removing the bricks");
        }
        catch (System.Exception ex) { return Unpaid("credit-fault", $"the wallet faulted ({ex.GetType().Name}); awaiting reconciliation"); }
    }
    /// <summary>
    /// Requires an active job; it replaces just that job's StorageRun and bumps Revision, and does
    /// nothing when the run is equal.
    /// </summary>
    internal void Set(Chapter3StorageRun run) { var state = _ctx.State; if (state.JobBoard.ActiveJob.StorageRun == run) return; _ctx.State = state with { JobBoard = state.JobBoard with { ActiveJob = state.JobBoard.ActiveJob with { StorageRun = run } }, Revision = state.Revision + 1L }; }
    internal void Fail(int chapterDay)
    {
        // Failing is suppressed when not ready, when there is no storage run, or once payout
        // reconciliation has begun.
        if (!Ready() || _ctx.State.JobBoard.ActiveJob is not { StorageRun.Reconciling: false } job) return; if (job.StorageRun is not { } run) return;
        var transition = Chapter3JobScheduler.Complete(_ctx.State.JobBoard, job.JobId, false, chapterDay);
        _ctx.State = _ctx.State with { JobBoard = transition.Board, Revision = _ctx.State.Revision + 1L };
        // Ledger effects from the failed completion are applied before the route's storage
        // cleanup.
        _delivery.ApplyLedgerTickLocked(transition.Effects, chapterDay); _delivery.CleanupStorageLocked(job.JobId, run.Route);
        _delivery.DisposeDropSubscriptionsLocked(); _ctx.LoggedDeliveryHolds.ClearAll(); _ctx.Log($"Chapter 3 storage job {job.JobId} failed; reward-sized make-good opened.");
    }
    /// <summary>
    /// A fingerprint built from the product, the packaging and the brick count.
    /// </summary>
    private static Release1ConsignmentFingerprint Fingerprint(Chapter3PackageRecovery route) => new(route.ProductId, route.PackagingId, route.BrickCount);
    internal Chapter3QaResult Queue(string command)
    {
        if (!Ready()) return new Chapter3QaResult(false, "Chapter 3 storage QA refused: canonical host Chapter 3 is not active.");
        // Accepts offer, expire, done or a finite non-negative minute count such as "2.5"; "-1" or
        // "abc" gets the usage text.
        if (command is not ("offer" or "expire" or "done") && (!double.TryParse(command, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double m) || !double.IsFinite(m) || m < 0d)) return new Chapter3QaResult(false, "Usage: oc_ch3 storage hold <minutes|done> | expire | status");
        _qa.Enqueue(command); return new Chapter3QaResult(true, "Chapter 3 storage QA queued: " + command + "; applies on the next host poll.");
    }
    private void ApplyQa(string command, int chapterDay)
    {
        if (command == "offer")
        {
            // A QA offer is refused while any job is active; an existing open offer is reused if
            // there is one.
            var board = _ctx.State.JobBoard; if (board.ActiveJob is not null) { _ctx.Log("Storage QA offer refused: a job is active."); return; }
            // The fallback reward cycles through 11 steps. Example: NextOfferId 13 gives (12 % 11)
            // = 1, so MinReward + RewardStep.
            var requested = board.OpenOffer ?? new Chapter3JobOffer(board.NextOfferId, Chapter3JobType.TemporaryStorageSafehouse, Chapter3JobTuning.MinReward + (board.NextOfferId - 1) % 11 * Chapter3JobTuning.RewardStep, chapterDay, chapterDay + Chapter3JobTuning.OfferResponseDays);
            if (!TryFreezeOffer(requested, out var offer)) { _ctx.Log("Storage QA offer refused: prerequisites unreadable or unavailable."); return; }
            // NextOfferId only moves forward, and the offered type is added to TypesSeen once.
            _ctx.State = _ctx.State with { JobBoard = board with { OpenOffer = offer, NextOfferId = System.Math.Max(board.NextOfferId, offer.OfferId + 1), LastTypeOffered = offer.JobType, TypesSeen = board.TypesSeen.Contains(offer.JobType) ? board.TypesSeen : board.TypesSeen.Append(offer.JobType).ToArray(), LastRefusedOfferId = null }, Revision = _ctx.State.Revision + 1L };
            _ctx.Log($"Storage QA offer {offer.OfferId}: {Chapter3NellCopy.StorageOfferText(offer.StorageRun, offer.Reward)}"); return;
        }
        if (_ctx.State.JobBoard.ActiveJob?.StorageRun is not { } run) { _ctx.Log("Storage QA refused: no active storage run."); return; }
        // Fail itself skips a reconciling run; the message is chosen from the run read before
        // Fail.
        if (command == "expire") { Fail(chapterDay); _ctx.Log(run.Reconciling ? "Storage QA expiry suppressed: payout reconciliation has begun." : "Storage QA deadline expired."); return; }
        if (run.StowedAt is not double stowed || run.Released || !_ctx.TryReadCanonicalMinutesLocked(out double now)) { _ctx.Log("Storage QA hold refused: stow the whole stack first, with a readable clock."); return; }
        // Moves the stow time so that stow + hold − now equals the request. Example: now 1000,
        // hold 240, request 30 gives stow 790, and 790 + 240 − 1000 = 30 minutes left.
        double requestedRemaining = command == "done" ? 0d : double.Parse(command, System.Globalization.CultureInfo.InvariantCulture); double adjusted = now - run.HoldMinutes + requestedRemaining;
        // Refuses a request longer than the full hold or one that would put the stow time below
        // zero.
        if (requestedRemaining > run.HoldMinutes || adjusted < 0) { _ctx.Log("Storage QA hold refused: requested timer is outside the canonical clock range."); return; }
        Set(run with { StowedAt = adjusted }); _ctx.Log($"Storage QA hold remaining set to {requestedRemaining:0.##} game minutes.");
    }
    internal System.Collections.Generic.IReadOnlyList<string> Status()
    {
        if (!Ready()) return new[] { "storage: canonical host Chapter 3 is not active." };
        // Reports on the active job's run, or else on the open offer's frozen run.
        var run = _ctx.State.JobBoard.ActiveJob?.StorageRun ?? _ctx.State.JobBoard.OpenOffer?.StorageRun; if (run is null) return new[] { "storage: none." };
        // The stage goes offer, collect, hold, deliver, then payout reconciliation, which outranks
        // the others once it begins.
        string phase = _ctx.State.JobBoard.ActiveJob is null ? "offer" : run.Reconciling ? "payout reconciliation" : run.Released ? "deliver" : run.Route.Custody ? "hold" : "collect";
        string hold = !run.Released && run.StowedAt is double stowed && _ctx.TryReadCanonicalMinutesLocked(out double now) ? System.Math.Max(0, stowed + run.HoldMinutes - now).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : run.Released ? "0" : "not started/unreadable";
        // The closet read counts 0 bricks when the stack is missing, the full route count when it
        // is held, and nothing otherwise.
        var observation = Chapter3StorageRun.Observe(ReadRoom(), run, out _); int? observed = observation == Release1HoldObservation.Missing ? 0 : observation == Release1HoldObservation.Held ? run.Route.BrickCount : null;
        // While collecting or delivering, the count comes from matching stacks in the pickup or
        // the handoff drop instead.
        if (phase is "collect" or "deliver") observed = _delivery.TryReadSlotsLocked(phase == "collect" ? run.Route.Pickup.Guid : run.Route.Handoff.Guid, out var slots) ? slots.Where(Fingerprint(run.Route).MatchesIdentity).Sum(s => s.Quantity) : null;
        return new[] { $"storage: stage {phase}; pickup {run.Route.Pickup.Name} ({run.Route.Pickup.Guid}); handoff {run.Route.Handoff.Name} ({run.Route.Handoff.Guid})", $"storage: bricks expected {run.Route.BrickCount}, observed {(observed is null ? "unreadable/ambiguous" : observed.ToString())}; room {observation}; closet {run.ClosetGuid ?? "none"}", $"storage: stow time {(run.StowedAt is double s ? s.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "none")}; hold remaining {hold} minutes; deadline {(_ctx.State.JobBoard.ActiveJob is null ? "three days after accept" : $"day {_ctx.State.JobBoard.ActiveJob.DeadlineDay}")}; released {run.Released}" };
    }
    internal Chapter3PresentationPlan Project(Chapter3PresentationPlan plan)
    {
        // Only with an active storage run and at least three quest entries is the second entry's
        // marker moved to the storage room; anything else, including a non-finite origin or an
        // exception, returns the plan unchanged.
        if (_ctx.State?.JobBoard.ActiveJob?.StorageRun is null || plan.Quest is not { Entries.Count: >= 3 } quest) return plan;
        try
        {
            if (_ctx.StorageRoomMarker?.Invoke() is not { } origin || !float.IsFinite(origin.X) || !float.IsFinite(origin.Y) || !float.IsFinite(origin.Z)) return plan;
            var entries = quest.Entries.ToArray(); entries[1] = entries[1] with { Marker = origin };
            return plan with { Quest = quest with { Entries = entries } };
        }
        catch { return plan; }
    }
}
