/*
 * Routes each Chapter 3 QA console verb into the runtime's shared context and feature objects, and
 * turns the outcome into a Chapter3QaResult or a list of status lines. Each verb locks the shared
 * gate object and checks the disposal callback. Verbs that touch state also require the context
 * phase to be Active and State to be non-null. A verb then either delegates to an optional wired
 * service, where a missing service becomes a refusal and a thrown exception is folded into the
 * message, or replaces the immutable State with a `with` copy that increments Revision. Ledger,
 * cut and demand steps report "nothing changed" by handing back the same instance, and the verbs
 * check for that by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Core.Diagnostics;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Chapter3;

// The development gate in front of the Chapter 3 `oc_ch3` console. The
// console reaches the runtime through this type only. Every verb takes the
// gate first and refuses plainly when Chapter 3 is not active; none quietly
// succeeds. Cash values format with "N0".
public sealed class Chapter3QaFacade
{
    // The Chapter3Runtime instance lock; every QA verb takes it first.
    private readonly object _gate;
    /// <summary>
    /// The owner's disposal probe. Verbs call it again each time rather than caching a value, so a
    /// runtime disposed after construction makes every later verb that checks it refuse.
    /// </summary>
    private readonly Func<bool> _isDisposed;
    /// <summary>
    /// The shared context holding State, Phase, the clock, the log and the optional world seams.
    /// This type never edits State in place: every assignment here builds a new record with `with`
    /// and increments Revision in the same step.
    /// </summary>
    private readonly Chapter3FeatureContext _ctx;
    /// <summary>
    /// The feature objects below all share _ctx. Their *Locked methods are called in this type only
    /// from inside lock (_gate).
    /// </summary>
    private readonly Chapter3OffersFeature _offers;
    private readonly Chapter3DeliveryFeature _delivery;
    private readonly Chapter3DemandFeature _demand;
    private readonly Chapter3PaymentsFeature _payments;
    private readonly Chapter3ArthurFeature _arthur;

    // The checkpoint service the gate methods below drive
    // (QaCheckpointStatus / QaCheckpointSpotHere / QaCheckpointTest /
    // QaCheckpointClear / QaCheckpointPick), all under the same gate.
    private Chapter3CheckpointService _checkpoints;

    // The patrol seam: the tick service and the two use cases the facade
    // dispatches. Heat and lockdown are host authority.
    internal Chapter3PatrolService Patrols { get; set; }

    /// <summary>
    /// Host-supplied heat handler. SetPatrolHeat invokes it only when the facade is live and the
    /// patrol service reports IsHost, and returns its result unchanged.
    /// </summary>
    internal Func<LocalPressureTier, Chapter3QaResult> PatrolHeat { get; set; }

    /// <summary>
    /// Host-supplied lockdown handler, guarded the same way as PatrolHeat by SetPatrolLockdown.
    /// </summary>
    internal Func<bool, Chapter3QaResult> PatrolLockdown { get; set; }

    // Toggle the patrol auto-dispatch flag.
    internal Chapter3QaResult SetPatrolAuto(bool enabled)
    {
        // Disposal is checked before Patrols is read. Unlike heat and lockdown, this verb has no
        // host check here: the service's SetAuto result is returned as it is.
        if (_isDisposed() || Patrols is null)
            return new Chapter3QaResult(false, "patrol auto refused: service not wired or disposed.");
        return Patrols.SetAuto(enabled);
    }

    // Pin the local pressure tier. Host authority throughout; client calls
    // refuse.
    internal Chapter3QaResult SetPatrolHeat(LocalPressureTier tier)
    {
        // `Patrols?.IsHost != true` puts a missing service and a client-side service into the same
        // refusal. A null Patrols gives a null IsHost, and null != true evaluates to true.
        if (_isDisposed() || Patrols?.IsHost != true || PatrolHeat is null)
            return new Chapter3QaResult(false, "heat refused: host only, live service required.");
        // The tier is passed through unvalidated. Any rejection of it comes back inside the
        // delegate's own result.
        return PatrolHeat(tier);
    }

    // Turn the lockdown on or off. Host authority throughout.
    internal Chapter3QaResult SetPatrolLockdown(bool enabled)
    {
        if (_isDisposed() || Patrols?.IsHost != true || PatrolLockdown is null)
            return new Chapter3QaResult(false, "lockdown refused: host only, live service required.");
        return PatrolLockdown(enabled);
    }

    /// <summary>
    /// Standalone constructor. It builds a private context whose Log and OnceLog discard everything
    /// and whose Arthur pump reads a time source that always returns 0, then creates its own
    /// feature set over that context. State, Phase and the world seams are left as the context
    /// initialiser leaves them.
    /// </summary>
    public Chapter3QaFacade(object gate, Func<bool> isDisposed)
    {
        // A null gate or callback throws here, so every later lock (_gate) and _isDisposed() call
        // can run without a null check.
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _isDisposed = isDisposed ?? throw new ArgumentNullException(nameof(isDisposed));
        _ctx = new Chapter3FeatureContext
        {
            Log = _ => { },
            LoggedDeliveryHolds = new OnceLog(_ => { }),
            // Inert until a real game pump is attached.
            ArthurPump = new Chapter3ArthurVisitPump(() => 0f),
        };
        // Delivery is built before offers because the offers feature takes the delivery feature as
        // a constructor argument. All five features receive the same _ctx instance.
        _delivery = new Chapter3DeliveryFeature(_ctx, _ => { });
        _demand = new Chapter3DemandFeature(_ctx);
        _payments = new Chapter3PaymentsFeature(_ctx);
        _arthur = new Chapter3ArthurFeature(_ctx);
        // Offers is the last feature built, since it needs the delivery feature that already
        // exists at this point.
        _offers = new Chapter3OffersFeature(_ctx, _delivery);
    }

    // The runtime constructs this facade with its own feature graph.
    internal Chapter3QaFacade(
        object gate,
        Func<bool> isDisposed,
        Chapter3FeatureContext ctx,
        Chapter3OffersFeature offers,
        Chapter3DeliveryFeature delivery,
        Chapter3DemandFeature demand,
        Chapter3PaymentsFeature payments,
        Chapter3ArthurFeature arthur)
    {
        // Runtime constructor: every dependency is required and null-checked. The facade keeps the
        // runtime's own context and feature objects, so QA verbs act on the same State the runtime
        // reads.
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _isDisposed = isDisposed ?? throw new ArgumentNullException(nameof(isDisposed));
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _offers = offers ?? throw new ArgumentNullException(nameof(offers));
        _delivery = delivery ?? throw new ArgumentNullException(nameof(delivery));
        _demand = demand ?? throw new ArgumentNullException(nameof(demand));
        _payments = payments ?? throw new ArgumentNullException(nameof(payments));
        _arthur = arthur ?? throw new ArgumentNullException(nameof(arthur));
    }

    // The checkpoint service the QA verbs drive; both accessors take the
    // gate.
    public Chapter3CheckpointService Checkpoints
    {
        // Both accessors take the gate, so wiring code that sets the service cannot interleave
        // with a checkpoint verb reading _checkpoints. Setting null makes later checkpoint verbs
        // report "not wired".
        get { lock (_gate) return _checkpoints; }
        set { lock (_gate) _checkpoints = value; }
    }

    /// <summary>
    /// The checkpoint verbs check only disposal and wiring. The Chapter 3 phase and State are not
    /// consulted on this path.
    /// </summary>
    public IReadOnlyList<string> QaCheckpointStatus()
    {
        lock (_gate)
        {
            // The disposal test comes before the wiring test, so a disposed facade reports "not
            // active" even when a service is still attached.
            if (_isDisposed())
                return new[] { "checkpoints: Chapter 3 is not active." };
            if (_checkpoints is null)
                return new[] { "checkpoints: the service is not wired." };
            try
            {
                return _checkpoints.QaStatus();
            }
            catch (Exception exception)
            {
                // A throw from the service becomes one status line carrying its message, so the
                // console receives lines rather than an exception.
                return new[] { $"checkpoints: the service threw ({exception.Message})." };
            }
        }
    }

    /// <summary>
    /// The label may be null and is passed through untouched. The same disposed, unwired, delegate,
    /// caught-exception sequence repeats in each checkpoint verb below; only the verb name in the
    /// messages changes.
    /// </summary>
    public Chapter3QaResult QaCheckpointSpotHere(string? label)
    {
        lock (_gate)
        {
            if (_isDisposed())
                return QaRefused("Chapter 3 QA checkpoint spot here refused: Chapter 3 is not active.");
            if (_checkpoints is null)
                return QaRefused("Chapter 3 QA checkpoint spot here refused: the service is not wired.");
            try
            {
                // The service's result, success or refusal, is returned as it stands.
                return _checkpoints.QaSpotHere(label);
            }
            catch (Exception exception)
            {
                // Only the exception message is kept. The console sees a refusal, never a throw.
                return QaRefused($"Chapter 3 QA checkpoint spot here refused: the service threw ({exception.Message}).");
            }
        }
    }

    /// <summary>
    /// Same sequence as spot-here. The optional label goes to QaSpawnTest unchanged.
    /// </summary>
    public Chapter3QaResult QaCheckpointTest(string? label)
    {
        lock (_gate)
        {
            if (_isDisposed())
                return QaRefused("Chapter 3 QA checkpoint test refused: Chapter 3 is not active.");
            if (_checkpoints is null)
                return QaRefused("Chapter 3 QA checkpoint test refused: the service is not wired.");
            try
            {
                return _checkpoints.QaSpawnTest(label);
            }
            catch (Exception exception)
            {
                return QaRefused($"Chapter 3 QA checkpoint test refused: the service threw ({exception.Message}).");
            }
        }
    }

    /// <summary>
    /// Takes no argument. QaClearTests decides what counts as a test to clear.
    /// </summary>
    public Chapter3QaResult QaCheckpointClear()
    {
        lock (_gate)
        {
            if (_isDisposed())
                return QaRefused("Chapter 3 QA checkpoint clear refused: Chapter 3 is not active.");
            if (_checkpoints is null)
                return QaRefused("Chapter 3 QA checkpoint clear refused: the service is not wired.");
            try
            {
                return _checkpoints.QaClearTests();
            }
            catch (Exception exception)
            {
                return QaRefused($"Chapter 3 QA checkpoint clear refused: the service threw ({exception.Message}).");
            }
        }
    }

    /// <summary>
    /// Same sequence. QaPickNow's result is returned as given.
    /// </summary>
    public Chapter3QaResult QaCheckpointPick()
    {
        lock (_gate)
        {
            if (_isDisposed())
                return QaRefused("Chapter 3 QA checkpoint pick refused: Chapter 3 is not active.");
            if (_checkpoints is null)
                return QaRefused("Chapter 3 QA checkpoint pick refused: the service is not wired.");
            try
            {
                return _checkpoints.QaPickNow();
            }
            catch (Exception exception)
            {
                return QaRefused($"Chapter 3 QA checkpoint pick refused: the service threw ({exception.Message}).");
            }
        }
    }

    /// <summary>
    /// Takes the chapter day from the stored LastProcessedElapsedDay, not from a fresh clock read.
    /// It needs an open offer and sends that offer through the offers feature's ordinary accept. A
    /// failed accept is then sorted by LastRefusedOfferId: a match means the offer was turned down
    /// and is still open, and anything else is reported as no open offer.
    /// </summary>
    public Chapter3QaResult QaAcceptOpenOffer()
    {
        lock (_gate)
        {
            // The activity guard shared by most state verbs. A disposed facade, a phase other than
            // Active, or a null State each refuses with the same "not active" message.
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA accept refused: Chapter 3 is not active.");
            // ChapterDayAt returns a nullable day. Null is reported as "has not started" before
            // the board is read.
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);
            if (chapterDay is null)
                return QaRefused("Chapter 3 QA accept refused: Chapter 3 has not started.");
            var offer = _ctx.State.JobBoard.OpenOffer;
            if (offer is null)
                return QaRefused("Chapter 3 QA accept refused: there is no open offer.");
            // A QA accept attempts the plain application under the same
            // command gate the interactions use.
            var result = _offers.AcceptOfferLocked(offer, chapterDay.Value);
            // Example: with offer 7 refused and LastRefusedOfferId equal to 7, the message says
            // Nell refused offer 7 and it stays open. If LastRefusedOfferId holds any other value,
            // the reply is "there is no open offer".
            if (!result.Applied)
                return _ctx.State.JobBoard.LastRefusedOfferId == offer.OfferId
                    ? QaRefused($"Chapter 3 QA accept refused: Nell refused offer {offer.OfferId}; the offer stays open.")
                    : QaRefused("Chapter 3 QA accept refused: there is no open offer.");
            // The null-forgiving read relies on an applied accept having put a job on the board.
            // The message below branches on an emergency job with an expiry versus a job with a
            // deadline day.
            var job = _ctx.State.JobBoard.ActiveJob!;
            // The "expires in" figure is the fixed EmergencySupplyWindowMinutes, not a reading of
            // ExpiresGameMinutes or the clock; use QaEmergencyMinutesLeft for the live remainder.
            return QaOk(job.JobType == Chapter3JobType.EmergencySupply && job.ExpiresGameMinutes.HasValue
                ? $"Chapter 3 QA: accepted offer {offer.OfferId} ({offer.JobType}); job {job.JobId} expires in {Chapter3JobTuning.EmergencySupplyWindowMinutes} minutes"
                : $"Chapter 3 QA: accepted offer {offer.OfferId} ({offer.JobType}); job {job.JobId} due day {job.DeadlineDay}");
        }
    }

    /// <summary>
    /// Checks the shutdown, cash and storage records in that order before the generic path, so a
    /// job with more than one of them takes the first match. Each of those branches hands failure
    /// to its own context service and returns at once. Only the generic path runs the scheduler's
    /// Complete transition and the delivery and ledger side effects here.
    /// </summary>
    public Chapter3QaResult QaFailActiveJob()
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA fail refused: Chapter 3 is not active.");
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);
            if (chapterDay is null)
                return QaRefused("Chapter 3 QA fail refused: Chapter 3 has not started.");
            var job = _ctx.State.JobBoard.ActiveJob;
            if (job is null)
                return QaRefused("Chapter 3 QA fail refused: there is no active job.");
            // Shutdown failure needs Ready() to hold and reconciliation not to have started. If
            // either condition fails, the verb refuses and the job is left as it was.
            if (job.Shutdown is not null)
            {
                // Shutdown failure has its own class — reward-sized
                // make-good — through the same host gate and reconciliation
                // fence as ordinary jobs.
                if (!_ctx.Shutdown.Ready() || job.Shutdown.Reconciling)
                    return QaRefused("Shutdown failure suppressed: canonical host required and reconciliation must not have begun.");
                _ctx.Shutdown.Fail(chapterDay.Value);
                return QaOk($"Chapter 3 QA: failed shutdown job {job.JobId}; reward-sized make-good opened.");
            }
            // Cash failure uses the same two conditions as shutdown, checked against the cash
            // movement record.
            if (job.CashMovement is not null)
            {
                // A cash failure uses its own ledger class, reward only.
                if (!_ctx.Cash.Ready() || job.CashMovement.Reconciling)
                    return QaRefused("Cash failure suppressed: canonical host required and reconciliation must not have begun.");
                _ctx.Cash.Fail(chapterDay.Value);
                return QaOk($"Chapter 3 QA: failed cash job {job.JobId}; reward-only make-good opened.");
            }
            // Storage checks only that payout reconciliation has not begun. There is no Ready()
            // gate on this branch.
            if (job.StorageRun is not null)
            {
                if (job.StorageRun.Reconciling)
                    return QaRefused("Storage failure suppressed: payout reconciliation has begun.");
                _ctx.Storage.Fail(chapterDay.Value);
                return QaOk($"Chapter 3 QA: failed storage job {job.JobId}; reward-sized make-good opened.");
            }
            // The real failure edge: complete failed, drop subscriptions
            // cleared, the ledger entry opened from the frozen job.
            var transition = Chapter3JobScheduler.Complete(_ctx.State.JobBoard, job.JobId, false, chapterDay.Value);
            // The board is replaced with the failed-completion transition before any side effect
            // runs, so the delivery and ledger steps below work against the new board.
            _ctx.State = _ctx.State with
            {
                JobBoard = transition.Board,
                Revision = _ctx.State.Revision + 1,
            };
            // After the board changes, the drop subscriptions are disposed, the logged delivery
            // holds are cleared and PendingRemoval is reset. This leaves nothing from the failed
            // delivery waiting on the next job.
            _delivery.DisposeDropSubscriptionsLocked();
            _ctx.LoggedDeliveryHolds.ClearAll();
            _ctx.PendingRemoval = null;
            // The transition's effects go through the delivery feature's ledger step. The effects
            // it returns are the ones logged below. The nullable chapterDay is passed as is.
            var effects = _delivery.ApplyLedgerTickLocked(transition.Effects, chapterDay);
            // Recovery cleanup runs only for a package recovery that carries a Recovery record. It
            // uses the job captured before the board was replaced.
            if (job.JobType == Chapter3JobType.PackageRecovery && job.Recovery is not null)
            {
                // Clear the staged bricks once, at the same edge.
                _delivery.CleanupRecoveryLocked(job.JobId, job.Recovery);
            }
            // Logging runs after every state change, so each line describes an effect that has
            // already been applied.
            foreach (var effect in effects)
                _ctx.Log(Chapter3FeatureContext.FormatLedgerEffect(effect));
            // The make-good is found by scanning the ledger for an entry whose source is a
            // Chapter3FailedJobSource with this job's id. The first match is reported. With no
            // match, the plain "failed job" message is returned.
            var openMakeGood = _ctx.State.Ledger.Entries
                .FirstOrDefault(candidate => candidate.Source is Chapter3FailedJobSource source
                    && source.JobId == job.JobId);
            return openMakeGood is null
                ? QaOk($"Chapter 3 QA: failed job {job.JobId} ({job.JobType})")
                : QaOk($"Chapter 3 QA: failed job {job.JobId} ({job.JobType}); make-good {openMakeGood.Id} opened (${openMakeGood.Amount:N0})");
        }
    }

    /// <summary>
    /// Needs no chapter day: Pay works on the ledger and the id alone. An id that is not open
    /// produces a refusal without touching State.
    /// </summary>
    public Chapter3QaResult QaPayMakeGood(int id)
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA pay refused: Chapter 3 is not active.");
            // Pay is a pure step. It returns a new ledger plus effects when it pays, and the same
            // ledger instance when it does not.
            var transition = Chapter3MakeGoods.Pay(_ctx.State.Ledger, id);
            // Reference equality is the refusal signal. Any ledger Pay hands back unchanged,
            // including for an unknown id, means nothing was paid.
            if (ReferenceEquals(transition.Ledger, _ctx.State.Ledger))
                return QaRefused($"Chapter 3 QA pay refused: make-good {id} is not open.");
            _ctx.State = _ctx.State with
            {
                Ledger = transition.Ledger,
                Revision = _ctx.State.Revision + 1,
            };
            foreach (var effect in transition.Effects)
                _ctx.Log(Chapter3FeatureContext.FormatLedgerEffect(effect));
            // The amount is read from the new ledger after payment, looked up by the same id that
            // was paid.
            var paid = transition.Ledger.Entries.First(candidate => candidate.Id == id);
            return QaOk($"Chapter 3 QA: paid make-good {id} (${paid.Amount:N0})");
        }
    }

    /// <summary>
    /// Records that Arthur's deadline warning was delivered for one make-good, stamped with the
    /// current chapter day. Effects are not logged on this path.
    /// </summary>
    public Chapter3QaResult QaRecordWarning(int id)
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA warn refused: Chapter 3 is not active.");
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);
            if (chapterDay is null)
                return QaRefused("Chapter 3 QA warn refused: Chapter 3 has not started.");
            // The deadline-warning beat: a pure same-id ledger step.
            var transition = Chapter3MakeGoods.RecordWarningDelivered(_ctx.State.Ledger, id, chapterDay.Value);
            // As with payment, a ledger returned unchanged means no warning was due for this id,
            // and the verb refuses.
            if (ReferenceEquals(transition.Ledger, _ctx.State.Ledger))
                return QaRefused($"Chapter 3 QA warn refused: no warning is due for make-good {id}.");
            _ctx.State = _ctx.State with
            {
                Ledger = transition.Ledger,
                Revision = _ctx.State.Revision + 1,
            };
            return QaOk($"Chapter 3 QA: recorded Arthur warning delivered for make-good {id}");
        }
    }

    /// <summary>
    /// Fires the weekly cut path once through the payments feature and reports the resulting cut.
    /// It refuses when the warehouse ownership read is false.
    /// </summary>
    public Chapter3QaResult QaSimulateWeekPass()
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA weekpass refused: Chapter 3 is not active.");
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);
            if (chapterDay is null)
                return QaRefused("Chapter 3 QA weekpass refused: Chapter 3 has not started.");
            if (!_ctx.ReadOwnership())
                return QaRefused("Chapter 3 QA weekpass refused: the Fish Warehouse is not owned.");
            // The billing attempt for the current week fires the weekly cut
            // path; when that week is already billed, the next unbilled week
            // is used instead.
            var weekIndex = Chapter3FeatureContext.WeekIndexAt(_ctx.State.LastProcessedElapsedDay);
            // Example: the current week index is 3 and cuts already exist for weeks 3 and 4, so
            // the loop settles on week 5. With no cut for week 3 it stays at 3.
            while (_ctx.State.Cuts.Entries.Any(entry => entry.WeekIndex == weekIndex))
                weekIndex++;
            // Processing runs before the cut is read back, so the amount and grace day reported
            // are the ones the payments feature wrote into State.
            _payments.ProcessWeekPassLocked(weekIndex, chapterDay.Value);
            var cut = _ctx.State.Cuts.Entries.First(entry => entry.WeekIndex == weekIndex);
            return QaOk($"Chapter 3 QA: week {weekIndex} cut due (${cut.Amount:N0}, grace until day {cut.GraceUntilDay})");
        }
    }

    /// <summary>
    /// Drives a dead-drop delivery end to end: it stages the frozen bricks at the drop, then runs
    /// the same delivery check the runtime uses. Storage, recovery and emergency jobs are handled
    /// or refused before any staging, because their delivery happens in the world.
    /// </summary>
    public Chapter3QaResult QaDeliverActiveJob()
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA deliver refused: Chapter 3 is not active.");
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);
            if (chapterDay is null)
                return QaRefused("Chapter 3 QA deliver refused: Chapter 3 has not started.");
            var job = _ctx.State.JobBoard.ActiveJob;
            // A storage job is only polled. Whatever outcome the poll gives is reported as
            // success, with a reminder that the stack must move in the world.
            if (job?.StorageRun is not null)
            {
                // Storage has no staging exercise: the real stack is the
                // delivery, and the QA facade drives the ordinary helper.
                var storageOutcome = _ctx.Storage.Poll(chapterDay.Value);
                return QaOk($"Chapter 3 QA: storage delivery {storageOutcome}; collect, stow and deliver the real stack in the world.");
            }
            // The check uses JobType, not the Recovery record, so any package recovery job is
            // refused here.
            if (job is not null && job.JobType == Chapter3JobType.PackageRecovery)
            {
                // A recovery delivers itself: the staged bricks are the
                // delivery.
                return QaRefused($"Chapter 3 QA deliver refused: job {job.JobId} is a package recovery; collect the staged bricks and deliver them in the world.");
            }
            if (job is not null && job.JobType == Chapter3JobType.EmergencySupply)
            {
                // An emergency run has no staging exercise: the named
                // bricks are the delivery.
                return QaRefused($"Chapter 3 QA deliver refused: job {job.JobId} is an emergency supply run; deliver the named bricks in the world.");
            }
            // Only jobs with a frozen Delivery reach staging. A missing job and a missing delivery
            // give the same refusal.
            var delivery = job?.Delivery;
            if (job is null || delivery is null)
                return QaRefused("Chapter 3 QA deliver refused: there is no frozen delivery.");
            // Staging needs the dead-drop world seam. Without it the verb refuses before touching
            // the drop.
            var world = _ctx.DeadDropWorld;
            if (world is null)
                return QaRefused("Chapter 3 QA deliver refused: the dead-drop world is not wired.");
            string prefix;
            // When the removal is already confirmed, staging is skipped and the delivery check
            // below runs directly.
            if (delivery.RemovalConfirmed)
            {
                prefix = "Chapter 3 QA: the removal is already confirmed; ";
            }
            else
            {
                Release1SmallCourtesyWorldMutationStatus status;
                try
                {
                    // Inserts the delivery's product, packaging and brick count at the drop's GUID
                    // and discards the out value. A throw is caught, and the refusal carries only
                    // the exception's type name.
                    status = world.TryInsertPackagedProduct(
                        delivery.DropGuid, 0, delivery.ProductId, delivery.PackagingId, delivery.BrickCount, out _);
                }
                catch (Exception exception)
                {
                    return QaRefused("Chapter 3 QA deliver refused: staging faulted (" + exception.GetType().Name + ").");
                }
                // A status other than Applied does not stop the verb. The check still runs, and
                // the prefix names the status instead of the staged bricks.
                prefix = status == Release1SmallCourtesyWorldMutationStatus.Applied
                    ? $"Chapter 3 QA: staged {delivery.BrickCount} bricks of {delivery.ProductName} at {delivery.DropName}; "
                    : $"Chapter 3 QA: staging {delivery.BrickCount} bricks was {status}; ";
            }
            // The delivery check runs in both branches. Completed reports the job's reward; any
            // other outcome reports the delivery as holding.
            var outcome = _delivery.CheckDeadDropDeliveryLocked(chapterDay.Value);
            return outcome == Chapter3DeliveryFeature.Chapter3DeliveryCheckOutcome.Completed
                ? QaOk($"{prefix}job {job.JobId} completed (${job.Reward:N0}).")
                : QaOk($"{prefix}delivery holding.");
        }
    }

    /// <summary>
    /// Turns the open offer into an Emergency Supply offer now, or, with no open offer, flags the
    /// next one.
    /// </summary>
    public Chapter3QaResult QaOfferEmergency()
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA offer refused: Chapter 3 is not active.");
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);
            if (chapterDay is null)
                return QaRefused("Chapter 3 QA offer refused: Chapter 3 has not started.");
            var board = _ctx.State.JobBoard;
            // With no open offer, only ForceNextEmergencyOffer is set. State and Revision are not
            // touched, and the flag takes effect wherever the context reads it.
            if (board.OpenOffer is null)
            {
                _ctx.ForceNextEmergencyOffer = true;
                return QaOk("Chapter 3 QA: the next offer will be Emergency Supply.");
            }
            // An Emergency Supply offer that already has a product is reported as is. An emergency
            // offer with a null ProductId falls through and is frozen again below.
            if (board.OpenOffer.JobType == Chapter3JobType.EmergencySupply
                && board.OpenOffer.ProductId is not null)
            {
                return QaOk($"Chapter 3 QA: offer {board.OpenOffer.OfferId} is already Emergency Supply.");
            }
            // A real emergency offer: the open regular offer becomes one in
            // place, and the ordinary offer freeze attempts the product
            // through the identical discovered-product path.
            var transition = Chapter3JobScheduler.ForceEmergencyOffer(board);
            // If freezing fails, the verb refuses before State changes. The forced board
            // transition is thrown away and the open offer stays as it was.
            if (!_offers.TryFreezeOfferProductLocked(transition.OpenOffer!, out var frozen))
                return QaRefused($"Chapter 3 QA offer refused: no discovered product could be read for offer {board.OpenOffer.OfferId}.");
            // The forced board and the frozen offer are written in one State replacement, so
            // nothing ever sees an emergency offer without its product.
            _ctx.State = _ctx.State with
            {
                JobBoard = transition with
                {
                    OpenOffer = frozen,
                },
                Revision = _ctx.State.Revision + 1,
            };
            // The change is logged as an offer-created effect for the frozen offer.
            _ctx.Log(Chapter3FeatureContext.FormatEffect(new Chapter3OfferCreatedEffect(frozen)));
            // The brick count comes from the offer's reward through BricksForReward. It is not
            // stored on the offer.
            return QaOk($"Chapter 3 QA: offer {frozen.OfferId} is now Emergency Supply "
                + $"({Chapter3JobTuning.BricksForReward(frozen.Reward)} bricks of {frozen.ProductName}).");
        }
    }

    /// <summary>
    /// Gives the live minutes left on an active emergency job, or null. Null covers every case
    /// where no figure can be read: inactive chapter, no emergency job, no expiry, or an unreadable
    /// clock.
    /// </summary>
    public int? QaEmergencyMinutesLeft()
    {
        // Canonical only: an unreadable clock means no figure, never a
        // substitute one.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return null;
            var active = _ctx.State.JobBoard.ActiveJob;
            if (active is null || active.JobType != Chapter3JobType.EmergencySupply
                || active.ExpiresGameMinutes is null)
            {
                return null;
            }
            // Example: an expiry of 730.5 with the canonical clock at 700.2 gives Floor(30.3) =
            // 30. Once the clock passes the expiry the difference is negative, and Math.Max clamps
            // it to 0.
            return _ctx.TryReadCanonicalMinutesLocked(out var minutes)
                ? Math.Max(0, (int)Math.Floor(active.ExpiresGameMinutes.Value - minutes))
                : null;
        }
    }

    /// <summary>
    /// Force-opens the warehouse offer on the current chapter day unless one already exists or the
    /// warehouse is already owned.
    /// </summary>
    public Chapter3QaResult QaOfferWarehouse()
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA warehouse refused: Chapter 3 is not active.");
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);
            if (chapterDay is null)
                return QaRefused("Chapter 3 QA warehouse refused: Chapter 3 has not started.");
            var existing = _ctx.State.WarehouseOffer;
            // A purchased offer is reported before an open one. Both are informational successes
            // that leave State as it was.
            if (existing is not null && existing.Purchased)
                return QaOk($"Chapter 3 QA: the warehouse was already purchased day {existing.PurchasedDay}.");
            if (existing is not null)
                return QaOk($"Chapter 3 QA: the warehouse offer is already open since day {existing.OpenedDay}.");
            // Ownership is checked only when no offer record exists. The `is { } acquisition`
            // pattern treats a missing seam as not owned.
            if (_ctx.WarehouseAcquisition is { } acquisition && acquisition.IsOwned())
                return QaRefused("Chapter 3 QA warehouse refused: the warehouse is already owned.");
            // A new offer record stamped with the current chapter day. The success message reports
            // that day as the opening day.
            _ctx.State = _ctx.State with
            {
                WarehouseOffer = new Chapter3WarehouseOffer(chapterDay.Value, 0, false, null, 0, 0),
                Revision = _ctx.State.Revision + 1,
            };
            _ctx.Log($"Chapter 3 warehouse offer force-opened day {chapterDay.Value} by owner QA.");
            return QaOk($"Chapter 3 QA: the warehouse offer is now open since day {chapterDay.Value}.");
        }
    }

    /// <summary>
    /// Returns true only when the acquisition seam is wired and IsOwned() reports true. No activity
    /// check is made here.
    /// </summary>
    public bool QaWarehouseOwned()
    {
        // The real game's ownership read; an unbound read reads unowned,
        // false is not an error.
        lock (_gate)
            return _ctx.WarehouseAcquisition is { } acquisition && acquisition.IsOwned();
    }

    /// <summary>
    /// Reports the recorded tier, its staff count, completed demands, any open capacity offer and,
    /// when attached, the live warehouse figures. It never changes State.
    /// </summary>
    public IReadOnlyList<string> QaCapacityStatus()
    {
        // Read-only; a status line, never a refusal.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return new[] { "Chapter 3 capacity: Chapter 3 is not active." };
            var tier = _ctx.State.WarehouseCapacityTier;
            var seats = Chapter3WarehouseCapacityTiers.CapacityForTier(tier);
            var opened = _ctx.State.WarehouseOffer?.Purchased == true;
            // OpenOfferTier decides from the purchased flag, the current tier and the
            // completed-demand count. A null result is shown as "none".
            var openOffer = Chapter3WarehouseCapacityTiers.OpenOfferTier(
                opened, tier, _ctx.State.DemandsCompleted);
            // The open tier's staff count and price are both looked up from that tier, not from
            // the current one.
            var offerNote = openOffer is { } open
                ? $"tier {open} ({Chapter3WarehouseCapacityTiers.CapacityForTier(open)} staff for " +
                  $"${Chapter3PaymentTuning.CapacityPriceForTier(open):N0})"
                : "none";
            // TryReadLive runs only when the seam is wired. A false result prints the "unknown"
            // note rather than partial values.
            var liveNote = _ctx.WarehouseCapacity is { } seam && seam.TryReadLive(out var live, out var idle)
                ? $"live capacity={live}, live idle points={idle}"
                : "live capacity unknown (warehouse not attached)";
            return new[]
            {
                $"Chapter 3 capacity: tier {tier} ({seats} staff), completed demands {_ctx.State.DemandsCompleted}, " +
                $"open offer {offerNote}, {liveNote}.",
            };
        }
    }

    /// <summary>
    /// Raises DemandsCompleted only as far as the next tier's unlock threshold and leaves the tier
    /// itself unchanged.
    /// </summary>
    public Chapter3QaResult QaCapacityUnlock()
    {
        // Push the completed-demand count to the next tier's unlock
        // threshold; the offer opens through the ordinary gate, never a
        // fabricated tier.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA capacity refused: Chapter 3 is not active.");
            var tier = _ctx.State.WarehouseCapacityTier;
            // A tier at or above MaxTier refuses, so the next-tier threshold lookup never runs
            // past the top tier.
            if (tier >= Chapter3WarehouseCapacityTiers.MaxTier)
                return QaRefused("Chapter 3 QA capacity refused: already at the top tier.");
            // Example: at tier 1 with a tier-2 threshold of 5, a count of 2 becomes 5. A count
            // already at 7 stays 7, because Math.Max never lowers it.
            var threshold = Chapter3WarehouseCapacityTiers.UnlockThresholdForTier(tier + 1);
            _ctx.State = _ctx.State with
            {
                DemandsCompleted = Math.Max(_ctx.State.DemandsCompleted, threshold),
                Revision = _ctx.State.Revision + 1,
            };
            return QaOk($"Chapter 3 QA: completed demands now {_ctx.State.DemandsCompleted}; " +
                $"tier {tier + 1} opens through the normal path.");
        }
    }

    /// <summary>
    /// Writes the tier straight into State and, if the capacity seam is wired and accepts it,
    /// applies the matching staff count live.
    /// </summary>
    public Chapter3QaResult QaCapacitySet(int tier)
    {
        // Force the record and, when attached, the live seats.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA capacity refused: Chapter 3 is not active.");
            // The tier is validated before any change, so an invalid tier leaves both State and
            // the live seats untouched.
            if (!Chapter3WarehouseCapacityTiers.IsValidTier(tier))
                return QaRefused($"Chapter 3 QA capacity refused: tier {tier} is not 1, 2, or 3.");
            _ctx.State = _ctx.State with
            {
                WarehouseCapacityTier = tier,
                Revision = _ctx.State.Revision + 1,
            };
            var seats = Chapter3WarehouseCapacityTiers.CapacityForTier(tier);
            // The recorded tier is kept even when the seam is missing or TryApplyCapacity returns
            // false. Both cases report success with the apply-at-attach note.
            return _ctx.WarehouseCapacity is { } seam && seam.TryApplyCapacity(seats)
                ? QaOk($"Chapter 3 QA: capacity tier {tier} set and applied live ({seats} staff).")
                : QaOk($"Chapter 3 QA: capacity tier {tier} set; the warehouse is not attached, " +
                    "so it applies at attach.");
        }
    }

    /// <summary>
    /// Requires a wired and attached capacity seam. The move itself and its description come from
    /// the seam.
    /// </summary>
    public Chapter3QaResult QaCapacityHere()
    {
        // Move one idle warehouse group to the player.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA capacity here refused: Chapter 3 is not active.");
            var seam = _ctx.WarehouseCapacity;
            if (seam is null || !seam.IsAttached())
                return QaRefused("Chapter 3 QA capacity here refused: the warehouse is not attached.");
            // The seam's detail text is logged and returned whether or not a group moved. It
            // becomes the success or refusal message.
            var moved = seam.TryMoveIdleGroupToPlayer(out var detail);
            _ctx.Log(detail);
            return moved ? QaOk(detail) : QaRefused(detail);
        }
    }

    /// <summary>
    /// Reads the warehouse's exterior and interior player spawn points through the capacity seam
    /// and formats both on one line.
    /// </summary>
    public IReadOnlyList<string> QaWarehouseSpawns()
    {
        // Read-only; a status line, never a refusal.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return new[] { "warehouse spawns: Chapter 3 is not active." };
            var seam = _ctx.WarehouseCapacity;
            if (seam is null || !seam.IsAttached())
                return new[] { "warehouse spawns: the warehouse is not attached." };
            // A failed read yields its own line rather than default coordinates.
            if (!seam.TryReadPlayerSpawns(out var spawns))
                return new[] { "warehouse spawns: the spawn points could not be read." };
            // Each point goes through DescribeSpawnPoint, so an unassigned point reads
            // "unassigned" instead of its coordinates.
            return new[]
            {
                $"warehouse spawns: exterior {DescribeSpawnPoint(spawns.ExteriorX, spawns.ExteriorY, spawns.ExteriorZ, spawns.ExteriorAssigned, spawns.ExteriorRetained)}, " +
                $"interior {DescribeSpawnPoint(spawns.InteriorX, spawns.InteriorY, spawns.InteriorZ, spawns.InteriorAssigned, spawns.InteriorRetained)}",
            };
        }
    }

    /// <summary>
    /// Pass true to move the exterior spawn point, false for the interior one. The seam's detail is
    /// logged and returned either way.
    /// </summary>
    public Chapter3QaResult QaWarehouseSpawnHere(bool exterior)
    {
        // Drag one player-spawn point to the player.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA spawn here refused: Chapter 3 is not active.");
            var seam = _ctx.WarehouseCapacity;
            if (seam is null || !seam.IsAttached())
                return QaRefused("Chapter 3 QA spawn here refused: the warehouse is not attached.");
            var moved = seam.TryMovePlayerSpawnToPlayer(exterior, out var detail);
            _ctx.Log(detail);
            return moved ? QaOk(detail) : QaRefused(detail);
        }
    }

    /// <summary>
    /// Only disposal and wiring are checked here. The Chapter 3 phase and State are not consulted
    /// before the Chief service is called.
    /// </summary>
    public Chapter3QaResult QaProtectionOffer()
    {
        // The Chief's protection ask: the gate, then the delegate — an
        // unwired seam refuses plainly.
        lock (_gate)
        {
            if (_isDisposed()) return QaRefused("Chapter 3 QA protection offer refused: Chapter 3 is not active.");
            // A null ChiefProtectionQa refuses. When it is present, its result is returned
            // unchanged and a throw becomes a refusal carrying the message.
            if (_ctx.ChiefProtectionQa is null) return QaRefused("Chapter 3 QA protection offer refused: the Chief service is not wired.");
            try { return _ctx.ChiefProtectionQa.QaProtectionOffer(); }
            catch (Exception exception) { return QaRefused("Chapter 3 QA protection offer refused: the Chief service threw (" + exception.Message + ")."); }
        }
    }

    /// <summary>
    /// Same checks and exception handling as the protection offer, calling the lapse operation
    /// instead.
    /// </summary>
    public Chapter3QaResult QaProtectionLapse()
    {
        lock (_gate)
        {
            if (_isDisposed()) return QaRefused("Chapter 3 QA protection lapse refused: Chapter 3 is not active.");
            if (_ctx.ChiefProtectionQa is null) return QaRefused("Chapter 3 QA protection lapse refused: the Chief service is not wired.");
            try { return _ctx.ChiefProtectionQa.QaProtectionLapse(); }
            catch (Exception exception) { return QaRefused("Chapter 3 QA protection lapse refused: the Chief service threw (" + exception.Message + ")."); }
        }
    }

    /// <summary>
    /// Returns null for a disposed facade, a missing service, or any exception, so a caller cannot
    /// tell these cases apart from the value.
    /// </summary>
    public Release1ChiefProtectionSnapshot? QaProtectionSnapshot()
    {
        // The canonical read under the same gate; null on any fault.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.ChiefProtectionQa is null) return null;
            // The bare catch takes every exception type and turns it into null.
            try { return _ctx.ChiefProtectionQa.QaProtectionSnapshot(); } catch { return null; }
        }
    }

    /// <summary>
    /// Returns status lines even when the roster is missing or throws. Only disposal and wiring are
    /// checked before delegating.
    /// </summary>
    public IReadOnlyList<string> QaOfficersStatus()
    {
        // Read-only; a quiet line rather than a refusal when unwired.
        lock (_gate)
        {
            if (_isDisposed()) return new[] { "officers: Chapter 3 is not active." };
            if (_ctx.OfficerRoster is null) return new[] { "officers: the roster is not wired." };
            try { return _ctx.OfficerRoster.QaStatus(); }
            catch (Exception exception) { return new[] { $"officers: the roster threw ({exception.Message})." }; }
        }
    }

    /// <summary>
    /// The count goes to the roster unchanged. This facade does no range check on it.
    /// </summary>
    public Chapter3QaResult QaOfficersSpawn(int count)
    {
        lock (_gate)
        {
            if (_isDisposed()) return QaRefused("Chapter 3 QA officers spawn refused: Chapter 3 is not active.");
            if (_ctx.OfficerRoster is null) return QaRefused("Chapter 3 QA officers spawn refused: the roster is not wired.");
            try { return _ctx.OfficerRoster.QaSpawn(count); }
            catch (Exception exception) { return QaRefused("Chapter 3 QA officers spawn refused: the roster threw (" + exception.Message + ")."); }
        }
    }

    /// <summary>
    /// Same checks and exception handling as spawn, calling the roster's clear.
    /// </summary>
    public Chapter3QaResult QaOfficersClear()
    {
        lock (_gate)
        {
            if (_isDisposed()) return QaRefused("Chapter 3 QA officers clear refused: Chapter 3 is not active.");
            if (_ctx.OfficerRoster is null) return QaRefused("Chapter 3 QA officers clear refused: the roster is not wired.");
            try { return _ctx.OfficerRoster.QaClear(); }
            catch (Exception exception) { return QaRefused("Chapter 3 QA officers clear refused: the roster threw (" + exception.Message + ")."); }
        }
    }

    /// <summary>
    /// The hours go to the Chief forced-wanted service unchanged. Sign and range are not checked
    /// here.
    /// </summary>
    public Chapter3QaResult QaLockdownAge(double hours)
    {
        // Backdate the lockdown stamp by the given hours.
        lock (_gate)
        {
            if (_isDisposed()) return QaRefused("Chapter 3 QA lockdown age refused: Chapter 3 is not active.");
            if (_ctx.ChiefForcedWantedQa is null) return QaRefused("Chapter 3 QA lockdown age refused: the Chief service is not wired.");
            try { return _ctx.ChiefForcedWantedQa.QaLockdownAge(hours); }
            catch (Exception exception) { return QaRefused("Chapter 3 QA lockdown age refused: the Chief service threw (" + exception.Message + ")."); }
        }
    }

    /// <summary>
    /// Null covers a disposed facade, a missing seam and any exception alike.
    /// </summary>
    public Release1ChiefForcedWantedSnapshot? QaForcedWantedSnapshot()
    {
        // The runtime's own read; null on any fault or an unwired seam.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.ChiefForcedWantedQa is null) return null;
            try { return _ctx.ChiefForcedWantedQa.QaForcedWantedSnapshot(); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Shows a sample banner through the staff-return sender. The 5 and 20 given to FormatText
    /// match the "(5/20)" the success message reports.
    /// </summary>
    public Chapter3QaResult QaNoticeShow()
    {
        // The sender's sample banner; the sender reports readiness.
        lock (_gate)
        {
            if (_isDisposed()) return QaRefused("Chapter 3 QA notice refused: Chapter 3 is not active.");
            var sender = _ctx.StaffReturnBannerSender;
            if (sender is null) return QaRefused("Chapter 3 QA notice refused: the banner sender is not wired.");
            bool shown;
            // A throw from the sender is caught and turned into a refusal carrying the exception
            // message.
            try { shown = sender.TryShow(FishWarehouseStaffReturnBanner.FormatText(5, 20)); }
            catch (Exception exception) { return QaRefused("Chapter 3 QA notice refused: the banner sender threw (" + exception.Message + ")."); }
            // A false return from TryShow is reported as the sender being unavailable, separately
            // from a throw.
            if (!shown) return QaRefused("Chapter 3 QA notice refused: the banner sender was unavailable.");
            return QaOk("Chapter 3 QA: sample staff-return banner shown (5/20).");
        }
    }

    /// <summary>
    /// Hides the banner through TryHideOwn. A false return is reported as unavailable, as with
    /// show.
    /// </summary>
    public Chapter3QaResult QaNoticeHide()
    {
        // The single-owner hide, the sample's twin.
        lock (_gate)
        {
            if (_isDisposed()) return QaRefused("Chapter 3 QA notice refused: Chapter 3 is not active.");
            var sender = _ctx.StaffReturnBannerSender;
            if (sender is null) return QaRefused("Chapter 3 QA notice refused: the banner sender is not wired.");
            bool hidden;
            try { hidden = sender.TryHideOwn(); }
            catch (Exception exception) { return QaRefused("Chapter 3 QA notice refused: the banner sender threw (" + exception.Message + ")."); }
            if (!hidden) return QaRefused("Chapter 3 QA notice refused: the banner sender was unavailable.");
            return QaOk("Chapter 3 QA: staff-return banner hidden.");
        }
    }

    /// <summary>
    /// Pays one week's cut through Chapter3WeeklyCutTransitions.Pay at the current chapter day.
    /// </summary>
    public Chapter3QaResult QaPayCut(int weekIndex)
    {
        // The ordinary weekly cut payment gate.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA paycut refused: Chapter 3 is not active.");
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);
            if (chapterDay is null)
                return QaRefused("Chapter 3 QA paycut refused: Chapter 3 has not started.");
            var transition = Chapter3WeeklyCutTransitions.Pay(_ctx.State.Cuts, weekIndex, chapterDay.Value);
            // A Cuts instance handed back unchanged means the week was not payable, for example
            // already paid or never billed, and the verb refuses.
            if (ReferenceEquals(transition.Cuts, _ctx.State.Cuts))
                return QaRefused($"Chapter 3 QA paycut refused: week {weekIndex} cut is not due.");
            _ctx.State = _ctx.State with
            {
                Cuts = transition.Cuts,
                Revision = _ctx.State.Revision + 1,
            };
            foreach (var effect in transition.Effects)
                _ctx.Log(Chapter3FeatureContext.FormatCutEffect(effect));
            // The paid amount is read from the new cut list after the State replacement.
            var paid = transition.Cuts.Entries.First(entry => entry.WeekIndex == weekIndex);
            return QaOk($"Chapter 3 QA: paid week {weekIndex} cut (${paid.Amount:N0})");
        }
    }

    /// <summary>
    /// Runs one demand issue attempt through the demand feature.
    /// </summary>
    public Chapter3QaResult QaDemandNow()
    {
        // Forces one demand decision now and reports what it did; a
        // quiet no-op would read as a refusal.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA demand refused: Chapter 3 is not active.");
            // Unlike most verbs, this one reads the host clock live instead of
            // LastProcessedElapsedDay. An unreadable clock refuses.
            if (!_ctx.Clock.TryReadElapsedDays(out var elapsedDay))
                return QaRefused("Chapter 3 QA demand refused: the host clock was unreadable.");
            // The chapter day and the week index passed below both come from the same elapsed-day
            // reading, so they always refer to the same moment.
            var chapterDay = _ctx.State.ChapterDayAt(elapsedDay);
            if (chapterDay is null)
                return QaRefused("Chapter 3 QA demand refused: Chapter 3 has not started.");
            // The note from TryIssueDemandLocked is the message in both outcomes. With quiet set
            // to false, the attempt reports rather than staying silent.
            if (_demand.TryIssueDemandLocked(
                Chapter3FeatureContext.WeekIndexAt(elapsedDay), chapterDay.Value, null, quiet: false, out var note))
            {
                return QaOk(note);
            }
            return QaRefused(note);
        }
    }

    /// <summary>
    /// Lists each product id recorded in MadeProductIds, one line per id in stored order.
    /// </summary>
    public IReadOnlyList<string> QaDemandEligible()
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return new[] { "Chapter 3 demand eligible: Chapter 3 is not active." };
            // An empty list gives one explanatory line instead of an empty result.
            if (_ctx.State.MadeProductIds.Count == 0)
                return new[] { "Chapter 3 demand eligible: nothing has been made in the warehouse yet." };
            return _ctx.State.MadeProductIds
                .Select(id => $"Chapter 3 demand eligible: {id}")
                .ToArray();
        }
    }

    /// <summary>
    /// Reports the open demand's fresh count, delivered count, quantity and the take cap derived
    /// from them.
    /// </summary>
    public IReadOnlyList<string> QaDemandFresh()
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return new[] { "Chapter 3 demand fresh: Chapter 3 is not active." };
            var demand = _ctx.State.ActiveDemand;
            if (demand is null)
                return new[] { "Chapter 3 demand fresh: no open demand." };
            // The take cap, computed at read.
            var takeCap = Math.Min(demand.Quantity - demand.Delivered,
                Math.Max(0, demand.FreshCount - demand.Delivered));
            // The take cap above is the smaller of units still owed and fresh units not yet handed
            // over, floored at 0. Example: quantity 10, delivered 4, fresh 6 gives Min(6, 2) = 2.
            // Fresh 3 with delivered 4 gives Min(6, 0) = 0.
            return new[]
            {
                $"Chapter 3 demand {demand.DemandId} fresh: made {demand.FreshCount}, " +
                $"handed {demand.Delivered} of {demand.Quantity}, take cap {takeCap}.",
            };
        }
    }

    /// <summary>
    /// Adds to the open demand's FreshCount without touching real stock.
    /// </summary>
    public Chapter3QaResult QaDemandFreshAdd(int units)
    {
        // The fresh-threshold rung: simulates packing fresh stock.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA demand refused: Chapter 3 is not active.");
            // Zero or negative units refuse before the demand is read, so FreshCount never goes
            // down through this verb.
            if (units <= 0)
                return QaRefused("Chapter 3 QA demand refused: units must be positive.");
            var demand = _ctx.State.ActiveDemand;
            if (demand is null)
                return QaRefused("Chapter 3 QA demand refused: no open demand.");
            // Only FreshCount changes. Delivered and Quantity carry over from the current demand.
            var bumped = demand with { FreshCount = demand.FreshCount + units };
            _ctx.State = _ctx.State with
            {
                ActiveDemand = bumped,
                Revision = _ctx.State.Revision + 1,
            };
            return QaOk($"Chapter 3 QA: demand {bumped.DemandId} fresh +{units} " +
                $"(made {bumped.FreshCount}, handed {bumped.Delivered} of {bumped.Quantity}).");
        }
    }

    /// <summary>
    /// Adds one product id to MadeProductIds so demands can pick it.
    /// </summary>
    public Chapter3QaResult QaDemandEligibleAdd(string productId)
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA demand refused: Chapter 3 is not active.");
            if (string.IsNullOrWhiteSpace(productId))
                return QaRefused("Chapter 3 QA demand refused: a product id is required.");
            // An id already present returns success without a State change, so the list holds no
            // duplicates.
            if (_ctx.State.MadeProductIds.Contains(productId))
                return QaOk($"Chapter 3 QA: {productId} is already demand eligible.");
            // Append followed by ToArray builds a new array, so the previous State's list is left
            // as it was.
            _ctx.State = _ctx.State with
            {
                MadeProductIds = _ctx.State.MadeProductIds.Append(productId).ToArray(),
                Revision = _ctx.State.Revision + 1,
            };
            return QaOk($"Chapter 3 QA: {productId} is now demand eligible.");
        }
    }

    /// <summary>
    /// Forces an evaluation of the open demand and reports whether it completed, was missed, or is
    /// still open.
    /// </summary>
    public Chapter3QaResult QaDemandExpire()
    {
        // Evaluates due now, through the same decision function the
        // poll uses.
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA demand refused: Chapter 3 is not active.");
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);
            if (chapterDay is null)
                return QaRefused("Chapter 3 QA demand refused: Chapter 3 has not started.");
            var demand = _ctx.State.ActiveDemand;
            if (demand is null)
                return QaRefused("Chapter 3 QA demand refused: no open demand.");
            // Evaluation updates State through the demand feature. The result is read back from
            // State below, not returned.
            _demand.EvaluateDemandLocked(chapterDay.Value, true);
            var outcome = _ctx.State.LastDemandOutcome;
            // Completion or miss is recognised only when ActiveDemand was cleared and
            // LastDemandOutcome carries this demand's id. An outcome left over from an earlier
            // demand fails the id match.
            if (_ctx.State.ActiveDemand is null
                && outcome is not null && outcome.DemandId == demand.DemandId)
            {
                return outcome.Completed
                    ? QaOk($"Chapter 3 QA: demand {demand.DemandId} completed ({demand.Quantity} {demand.ProductName} handed over).")
                    : QaOk($"Chapter 3 QA: demand {demand.DemandId} missed ({outcome.LeftUnits} short, ${outcome.Amount:N0} make-good).");
            }
            // The still-open message uses the demand captured before evaluation, so it shows the
            // counts as they were when the verb started.
            return QaOk($"Chapter 3 QA: demand {demand.DemandId} still open ({demand.Delivered}/{demand.Quantity} handed, due day {demand.DueDay}).");
        }
    }

    /// <summary>
    /// Builds a successful result. QaRefused, at the end of the type, is its failure twin.
    /// </summary>
    private static Chapter3QaResult QaOk(string message) => new(true, message);

    /// <summary>
    /// The Arthur harness verbs make no disposal or phase checks in this facade. The harness
    /// receives the world seam, which may be null, together with the pump, and produces the result.
    /// </summary>
    public Chapter3QaResult QaArthurCome()
    {
        lock (_gate)
            return Chapter3ArthurHarness.TryCome(_ctx.ArthurWorld, _ctx.ArthurPump);
    }

    /// <summary>
    /// The optional text goes to the harness unchanged.
    /// </summary>
    public Chapter3QaResult QaArthurSay(string? text)
    {
        lock (_gate)
            return Chapter3ArthurHarness.TrySay(_ctx.ArthurWorld, _ctx.ArthurPump, text);
    }

    public Chapter3QaResult QaArthurLeave()
    {
        lock (_gate)
            return Chapter3ArthurHarness.TryLeave(_ctx.ArthurWorld, _ctx.ArthurPump);
    }

    /// <summary>
    /// Starts from the harness's status lines, then adds the beating line and, when State exists,
    /// the visit and beating history lines.
    /// </summary>
    public IReadOnlyList<string> QaArthurStatus()
    {
        lock (_gate)
        {
            var lines = new List<string>(Chapter3ArthurHarness.TryStatus(_ctx.ArthurWorld, _ctx.ArthurPump));
            var beating = _ctx.Beating;
            // A running beating is shown by its kind in lower case. A null context beating reads
            // "none".
            lines.Add(beating is null ? "beating: none" : "beating: " + beating.Kind.ToString().ToLowerInvariant() + " running");
            // The pending visit and the series facts, read off the state.
            if (_ctx.State is not null)
            {
                // The pending visit is worked out from the ledger plus whether a cooperation visit
                // was issued and not yet delivered. It is not read from a stored field.
                var pending = Chapter3ArthurVisitScheduler.DesiredPending(
                    _ctx.State.Ledger, _ctx.State.JobBoard.CooperationVisitIssued && !_ctx.State.ArthurCooperationDelivered);
                var missed = _ctx.State.ArthurVisitMissedEvenings;
                // Whether the visit window counts as widened is decided from the pending kind and
                // the stored missed-evening count.
                var widened = Chapter3ArthurVisitScheduler.IsWidened(pending, missed);
                lines.Add($"visit pending: {pending.ToString().ToLowerInvariant()} (missed evenings: {missed}, widened: {(widened ? "yes" : "no")})");
                // The delivered days are derived from the entries'
                // delivery days, never a stored list.
                var beatingDays = _ctx.State.Ledger.Entries
                    .Where(entry => entry.BeatingDeliveredDay is not null)
                    .Select(entry => entry.BeatingDeliveredDay!.Value)
                    .OrderBy(day => day)
                    .ToList();
                // Example: ledger entries with beating days 9 and 4 and one with none print
                // "beating days: 4, 9".
                lines.Add(beatingDays.Count == 0
                    ? "beating days: none"
                    : "beating days: " + string.Join(", ", beatingDays));
                // The stored beatings counter is printed as is, next to the days derived above.
                lines.Add($"beatings delivered: {_ctx.State.ArthurBeatings}");
            }
            return lines;
        }
    }

    /// <summary>
    /// The optional mode string goes to the harness unchanged.
    /// </summary>
    public Chapter3QaResult QaArthurHq(string? mode)
    {
        lock (_gate)
            return Chapter3ArthurHarness.TryHq(_ctx.ArthurWorld, _ctx.ArthurPump, mode);
    }

    /// <summary>
    /// Takes no argument. The harness works from the current world and pump.
    /// </summary>
    public Chapter3QaResult QaArthurHqHere()
    {
        lock (_gate)
            return Chapter3ArthurHarness.TryHqHere(_ctx.ArthurWorld, _ctx.ArthurPump);
    }

    /// <summary>
    /// Requires BeatProbeReady, then prints the probe world's snapshot through DescribeSnapshot, or
    /// the reason the read failed.
    /// </summary>
    public IReadOnlyList<string> QaBeatSnapshot()
    {
        lock (_gate)
        {
            if (!BeatProbeReady(out var world, out var refusal))
                return new[] { refusal };
            // TryReadSnapshot's reason string becomes the refusal line when the read fails.
            return world.TryReadSnapshot(out var snapshot, out var why)
                ? Chapter3BeatProbe.DescribeSnapshot(snapshot)
                : new[] { $"Chapter 3 QA beat probe snapshot refused: {why}" };
        }
    }

    /// <summary>
    /// Passes the same readiness checks as the snapshot, then also needs the invincibility probe to
    /// be wired.
    /// </summary>
    public IReadOnlyList<string> QaBeatInvincible(bool on)
    {
        lock (_gate)
        {
            if (!BeatProbeReady(out _, out var refusal))
                return new[] { refusal };
            var probe = _ctx.BeatInvincible;
            if (probe is null)
                return new[] { "Chapter 3 QA beat probe invincible refused: the probe world is not wired up." };
            // The probe's TurnOn or TurnOff lines are returned directly.
            return on ? probe.TurnOn() : probe.TurnOff();
        }
    }

    /// <summary>
    /// Plays an animator trigger on Arthur while he is out. This verb does its own checks against
    /// the Arthur world instead of using BeatProbeReady.
    /// </summary>
    public IReadOnlyList<string> QaBeatAnim(string? trigger)
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return new[] { "Chapter 3 QA beat probe anim refused: Chapter 3 is not active." };
            // A blank trigger returns the known-trigger list. This happens before the wiring and
            // host checks, so the list is shown even when Arthur is not wired.
            if (string.IsNullOrWhiteSpace(trigger))
                return new[] { $"Chapter 3 QA beat probe anim triggers: {string.Join(", ", Chapter3BeatProbe.KnownTriggers)}" };
            var world = _ctx.ArthurWorld;
            if (world is null)
                return new[] { "Chapter 3 QA beat probe anim refused: Arthur is not wired up." };
            // Only a world with authority may play triggers.
            if (!world.HasAuthority)
                return new[] { "Chapter 3 QA beat probe anim refused: host only." };
            // The visit-stage gate: the triggers drive Arthur's animator,
            // so they only make sense while he is out.
            var pumpState = _ctx.ArthurPump.State;
            // Animation triggers are accepted only while Arthur is Coming or Arrived.
            if (pumpState is not (Chapter3ArthurVisitState.Coming or Chapter3ArthurVisitState.Arrived))
                return new[] { $"Chapter 3 QA beat probe anim refused: Arthur is {_ctx.ArthurPump.State}, not out on a visit." };
            // Any status other than Succeeded is a refusal carrying the world's detail text.
            var playResult = world.TryPlayAnimationTrigger(trigger, out var detail);
            if (playResult != Chapter3ArthurMutationStatus.Succeeded)
                return new[] { $"Chapter 3 QA beat probe anim refused: {detail}" };
            return new[] { $"Chapter 3 QA beat probe anim: {detail}" };
        }
    }

    /// <summary>
    /// Forces a warn, coop or beat visit, or a phone call, after the same pending, running-visit
    /// and pump-state checks the ordinary path is expected to meet.
    /// </summary>
    public Chapter3QaResult QaArthurVisit(string? kind)
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA arthur visit refused: Chapter 3 is not active.");
            if (_ctx.ArthurWorld is null)
                return QaRefused("Chapter 3 QA arthur visit refused: Arthur is not wired up.");
            if (!_ctx.ArthurWorld.HasAuthority)
                return QaRefused("Chapter 3 QA arthur visit refused: host only.");
            // The kind is trimmed and lowered before matching, so "  WARN " matches as "warn".
            // Null becomes the empty string and ends up at the usage message.
            var normalized = (kind ?? string.Empty).Trim().ToLowerInvariant();
            // "call" is taken before parsing and goes to the phone path, which picks its own visit
            // kind.
            if (normalized == "call")
                return QaArthurVisitCallLocked();
            // Each kind accepts a short and a long spelling. Anything else maps to None, which
            // produces the usage refusal.
            var parsed = normalized switch
            {
                "warn" or "warning" => Chapter3ArthurVisitKind.Warning,
                "coop" or "cooperation" => Chapter3ArthurVisitKind.Cooperation,
                "beat" or "beating" => Chapter3ArthurVisitKind.Beating,
                _ => Chapter3ArthurVisitKind.None,
            };
            if (parsed == Chapter3ArthurVisitKind.None)
                return QaRefused("Usage: oc_ch3 arthur visit <warn | coop | beat | call>");
            // A forced warning or beating needs the arthur feature to report one due. Cooperation
            // is checked against the board and State flags instead.
            if (parsed == Chapter3ArthurVisitKind.Warning && !_arthur.HasWarningDueLocked())
                return QaRefused("Chapter 3 QA arthur visit refused: no warning visit is pending.");
            if (parsed == Chapter3ArthurVisitKind.Beating && !_arthur.HasBeatingDueLocked())
                return QaRefused("Chapter 3 QA arthur visit refused: no beating visit is pending.");
            if (parsed == Chapter3ArthurVisitKind.Cooperation
                && (!_ctx.State.JobBoard.CooperationVisitIssued || _ctx.State.ArthurCooperationDelivered))
            {
                return QaRefused("Chapter 3 QA arthur visit refused: no cooperation visit is pending.");
            }
            // A non-null VisitProgress means a visit is already running. This is checked before
            // the pump state.
            if (_ctx.VisitProgress is not null)
                return QaRefused("Chapter 3 QA arthur visit refused: a visit is already running.");
            // A visit starts only from Parked or AtHq; any other pump state means Arthur is already
            // out.
            if (_ctx.ArthurPump.State is not (Chapter3ArthurVisitState.Parked or Chapter3ArthurVisitState.AtHq))
                return QaRefused($"Chapter 3 QA arthur visit refused: Arthur is {_ctx.ArthurPump.State}, not parked.");
            // The checks run in order: visit conditions first, then the game clock, then the start
            // itself. Each failure gives its own refusal text.
            if (!_arthur.TryReadVisitConditionsLocked(out var blocked))
                return QaRefused("Chapter 3 QA arthur visit refused: " + blocked);
            if (!_arthur.TryReadVisitDayLocked(out var chapterDay, out _))
                return QaRefused("Chapter 3 QA arthur visit refused: the game clock was unreadable.");
            if (!_arthur.StartVisitLocked(parsed, chapterDay, out var fail))
                return QaRefused("Chapter 3 QA arthur visit refused: " + fail);
            // The series facts, read off the state the host samples.
            var missed = _ctx.State.ArthurVisitPending == parsed
                ? _ctx.State.ArthurVisitMissedEvenings
                : 0;
            // Example: with Warning pending and 2 missed evenings, forcing "warn" carries 2 into
            // the series. Forcing "coop" resets the count to 0.
            _arthur.SetVisitSeriesLocked(parsed, missed, chapterDay);
            return QaOk("Chapter 3 QA arthur visit: forced the " + Chapter3FeatureContext.DescribeVisitKind(parsed) + " visit.");
        }
    }

    /// <summary>
    /// Starts the attack beating during a visit that has arrived, through the arthur feature's own
    /// BeginBeatingLocked.
    /// </summary>
    public Chapter3QaResult QaArthurBeat()
    {
        lock (_gate)
        {
            if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                return QaRefused("Chapter 3 QA arthur beat refused: Chapter 3 is not active.");
            // Arthur's world, the beating world and the beating HQ must all be wired before
            // anything else is checked.
            if (_ctx.ArthurWorld is null || _ctx.BeatingWorld is null || _ctx.BeatingHq is null)
                return QaRefused("Chapter 3 QA arthur beat refused: the beating is not wired up.");
            if (!_ctx.ArthurWorld.HasAuthority)
                return QaRefused("Chapter 3 QA arthur beat refused: host only.");
            if (_ctx.Beating is not null)
                return QaRefused("Chapter 3 QA arthur beat refused: a beating is already running.");
            if (_ctx.ArthurPump.State != Chapter3ArthurVisitState.Arrived)
                return QaRefused($"Chapter 3 QA arthur beat refused: Arthur is {_ctx.ArthurPump.State}, not arrived.");
            // Forced to the attack beat; it still takes the service's own
            // path.
            if (!_arthur.TryReadVisitDayLocked(out var chapterDay, out _))
                return QaRefused("Chapter 3 QA arthur beat refused: the game clock was unreadable.");
            // BeginBeatingLocked returns nothing, so whether the beating started is judged below
            // by reading _ctx.Beating.
            _arthur.BeginBeatingLocked(Chapter3BeatingKind.Attack, chapterDay, true);
            // A beating still null after the call means the start did not happen. The reason is
            // left to the log.
            if (_ctx.Beating is null)
                return QaRefused("Chapter 3 QA arthur beat refused: the beating did not start; see the log.");
            return QaOk("Chapter 3 QA arthur beat: the attack beating starts.");
        }
    }

    /// <summary>
    /// Called only from QaArthurVisit while the gate is held and after State has been checked for
    /// null. The visit kind comes from DesiredPending, not from the caller.
    /// </summary>
    private Chapter3QaResult QaArthurVisitCallLocked()
    {
        // Uses the same DesiredPending inputs as QaArthurStatus, so the status line and the call
        // agree on which visit is pending.
        var pendingKind = Chapter3ArthurVisitScheduler.DesiredPending(
            _ctx.State!.Ledger, _ctx.State.JobBoard.CooperationVisitIssued && !_ctx.State.ArthurCooperationDelivered);
        if (pendingKind == Chapter3ArthurVisitKind.None)
            return QaRefused("Chapter 3 QA arthur visit refused: no visit is pending.");
        // A pending beating is refused on this path. Only warning and cooperation visits go
        // through the phone fallback.
        if (pendingKind == Chapter3ArthurVisitKind.Beating)
            return QaRefused("Chapter 3 QA arthur visit refused: beatings never phone.");
        if (_ctx.ArthurPhone is null)
            return QaRefused("Chapter 3 QA arthur visit refused: the phone is not wired up.");
        if (!_arthur.TryReadVisitDayLocked(out var chapterDay, out _))
            return QaRefused("Chapter 3 QA arthur visit refused: the game clock was unreadable.");
        // A false return from PhoneFallbackLocked is reported as a failed call for the pending
        // kind.
        if (!_arthur.PhoneFallbackLocked(pendingKind, chapterDay))
            return QaRefused("Chapter 3 QA arthur visit refused: the " + Chapter3FeatureContext.DescribeVisitKind(pendingKind) + " call failed.");
        return QaOk("Chapter 3 QA arthur visit: forced the " + Chapter3FeatureContext.DescribeVisitKind(pendingKind) + " call.");
    }

    /// <summary>
    /// The readiness check shared by the beat probe verbs: the chapter must be active, the probe
    /// world wired, and this side the host.
    /// </summary>
    private bool BeatProbeReady(out IChapter3BeatProbeWorld world, out string refusal)
    {
        // The out parameter is assigned before the checks because C# requires it on every return
        // path. Callers use world only when the method returns true.
        world = _ctx.BeatProbeWorld!;
        if (_isDisposed() || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
        {
            refusal = "Chapter 3 QA beat probe refused: Chapter 3 is not active.";
            return false;
        }
        if (world is null)
        {
            refusal = "Chapter 3 QA beat probe refused: the probe world is not wired up.";
            return false;
        }
        if (!world.IsHost)
        {
            refusal = "Chapter 3 QA beat probe refused: host only.";
            return false;
        }
        // Success leaves refusal as an empty string, which callers ignore.
        refusal = string.Empty;
        return true;
    }

    /// <summary>
    /// Example: assigned at (1.234, 0, -5.5) and not retained prints "(1.23, 0.00, -5.50) retained
    /// no". Unassigned prints "unassigned" whatever the coordinates.
    /// </summary>
    private static string DescribeSpawnPoint(float x, float y, float z, bool assigned, bool retained) =>
        assigned ? $"({x:F2}, {y:F2}, {z:F2}) retained {(retained ? "yes" : "no")}" : "unassigned";

    /// <summary>
    /// Builds a failed result carrying the message. It is the counterpart of QaOk.
    /// </summary>
    private static Chapter3QaResult QaRefused(string message) => new(false, message);
}
