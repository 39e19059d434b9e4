/*
 * Runs Arthur's routine visits and beatings from a throttled tick and writes their outcomes into
 * the chapter State held by the shared feature context. With no live visit, TickArthurVisitLocked
 * asks the scheduler whether a visit, a phone call or nothing is owed. With a live visit, it moves
 * that visit through Coming, Lining and Leaving, using the world's come, say and leave calls and
 * the pump's BeginCome and BeginLeave. A beating, started here by a beating visit on arrival or by
 * the attack step, takes over while it runs: the visit tick returns early and TickBeatingLocked
 * relays clock and pump state until the beating reports done. Each write to State in this file is
 * a record with-expression that also bumps Revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Core.Time;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Chapter3
{
    /// <summary>
    /// The Arthur operator surface: his routine visits to the HQ, his beatings, and the
    /// records they leave in the chapter state. Every coordinator entry into here runs
    /// under the coordinator lock.
    /// </summary>
    internal sealed class Chapter3ArthurFeature
    {
        /// <summary>
        /// Holds all mutable state this feature touches: the chapter State record, the live
        /// VisitProgress, the running Beating, the pump, the worlds and the throttle timestamp.
        /// </summary>
        private readonly Chapter3FeatureContext _ctx;

        /// <summary>The visit engine's read/decide cadence: once a second at most.</summary>
        private const float VisitTickIntervalSeconds = 1f;

        /// <summary>Gap between Arthur's lines.</summary>
        private const float VisitLineIntervalSeconds = 4.5f;

        /// <summary>Distance beyond which the player is taken to have run off.</summary>
        private const float VisitRanOffMetres = 15f;

        public Chapter3ArthurFeature(Chapter3FeatureContext ctx)
        {
            // A null context fails at construction rather than on the first tick, since every
            // method dereferences it.
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        // ------------------------------------------------------------------
        // Arthur's visits to the HQ. The engine reads once a second at most and starts
        // nothing while a beating runs.
        // ------------------------------------------------------------------

        /// <summary>
        /// Advances the live visit by at most one read of the world per second: the arrival
        /// line when the walk has landed, the lines as the clock allows,
        /// and the resolution (record, leave walk) when the last line is out.
        /// </summary>
        private void TickVisitActiveLocked(float now)
        {
            // Reached only from TickArthurVisitLocked after it has checked VisitProgress for null,
            // hence the null-forgiving read. The pump state is checked before the phase, so a walk
            // that ended outside the engine settles the visit first; only after that does the
            // phase pick the per-phase tick.
            Chapter3ArthurVisitProgress visit = _ctx.VisitProgress!;

            // Arthur is back at the HQ: the pump is no longer in the visit.
            if (_ctx.ArthurPump.State == Chapter3ArthurVisitState.Parked
                || _ctx.ArthurPump.State == Chapter3ArthurVisitState.AtHq)
            {
                // A visit already leaving that finds Arthur parked or at the HQ is finished;
                // clearing VisitProgress lets the next idle tick schedule again.
                if (visit.Phase == Chapter3ArthurVisitEnginePhase.Leaving)
                {
                    _ctx.VisitProgress = null;
                    return;
                }

                // Mid-lines: the visit counts as delivered, with the player gone.
                if (visit.Phase == Chapter3ArthurVisitEnginePhase.Lining)
                {
                    // The pump is already parked or at the HQ, so the leave inside the resolution
                    // issues no walk, and the next tick takes the Leaving branch above and clears
                    // the visit.
                    ResolveVisitDeliveredLocked(visit, ranOff: true, now, "the player entered the HQ mid-visit");
                    return;
                }

                // Any other phase here, such as Coming, means he never reached the player, so
                // nothing is recorded.
                _ctx.VisitProgress = null;
                _ctx.Log("Chapter 3 Arthur visit abandoned before he arrived: the pump is no longer in the visit.");
                return;
            }

            // Someone else's walk ended while the visit was waiting: stop quietly.
            if (_ctx.ArthurPump.State == Chapter3ArthurVisitState.Leaving && visit.Phase != Chapter3ArthurVisitEnginePhase.Leaving)
            {
                // Only BeginVisitLeaveLocked sets the Leaving phase, so a pump in Leaving with the
                // visit in another phase is a walk this engine never issued; the visit is dropped
                // unrecorded.
                _ctx.VisitProgress = null;
                _ctx.Log("Chapter 3 Arthur visit abandoned: the walk ended outside the visit engine.");
                return;
            }

            switch (visit.Phase)
            {
                case Chapter3ArthurVisitEnginePhase.Coming:
                    TickVisitComingLocked(visit, now);
                    return;
                // TickBeatingLocked clears VisitProgress when the beating finishes or aborts.
                case Chapter3ArthurVisitEnginePhase.Beating:
                    // The beating runtime owns the face and the resolution; nothing to do here.
                    return;
                case Chapter3ArthurVisitEnginePhase.Lining:
                    TickVisitLiningLocked(visit, now);
                    return;
                default:
                    // Leaving: re-issue the walk that never took.
                    if (now - visit.LeavingSince > 35f
                        && (_ctx.ArthurPump.State == Chapter3ArthurVisitState.Coming || _ctx.ArthurPump.State == Chapter3ArthurVisitState.Arrived))
                    {
                        // BeginVisitLeaveLocked also resets LeavingSince, so retries come no more
                        // often than every 35 seconds. Example: a leave issued at t=100 that fails
                        // is re-issued by the tick at about t=136, and the next retry comes no
                        // sooner than about t=171.
                        BeginVisitLeaveLocked(visit, now);
                        _ctx.Log("Chapter 3 Arthur visit: the leave walk never took; re-issued.");
                        return;
                    }

                    // With the pump in any other state, a Leaving visit still present after 35
                    // seconds is dropped so the idle scheduler can run again.
                    if (now - visit.LeavingSince > 35f)
                    {
                        _ctx.VisitProgress = null;
                    }

                    return;
            }
        }

        /// <summary>
        /// Handles the walk toward the player. Payment, a vehicle and distance each cancel without
        /// recording. The due checks and the vehicle check run every tick, even before arrival;
        /// distance is read only once the pump reports Arrived.
        /// </summary>
        private void TickVisitComingLocked(Chapter3ArthurVisitProgress progress, float now)
        {
            // Paid before he arrived: nothing left to deliver.
            if (progress.Kind == Chapter3ArthurVisitKind.Warning && !HasWarningDueLocked())
            {
                CancelVisitLocked(progress, now, "paid before he arrived");
                return;
            }

            // A beating visit is cancelled the same way once no BeatingDue entry remains.
            if (progress.Kind == Chapter3ArthurVisitKind.Beating && !HasBeatingDueLocked())
            {
                CancelVisitLocked(progress, now, "paid before he arrived");
                return;
            }

            // The player took a vehicle mid-walk: Arthur lost them and walks back.
            if (PlayerInVehicleLocked())
            {
                CancelVisitLocked(progress, now, "the player got into a vehicle");
                return;
            }

            // Until the pump reports Arrived the walk is still underway and nothing more is
            // decided.
            if (_ctx.ArthurPump.State != Chapter3ArthurVisitState.Arrived)
            {
                return;
            }

            if (!TryReadArthurDistanceLocked(out float distance))
            {
                return; // the snapshot is unreadable this second; look again next tick
            }

            // On arrival, more than 15 m cancels the visit rather than recording it, unlike the
            // same test in TickVisitLiningLocked.
            if (distance > VisitRanOffMetres)
            {
                CancelVisitLocked(progress, now, $"he never got close ({distance:0.0} m)");
                return;
            }

            // A beating visit delivers itself on arrival.
            if (progress.Kind == Chapter3ArthurVisitKind.Beating)
            {
                // If BeginBeatingLocked refuses, the phase stays Coming and the next tick tries
                // again. On success it switches this visit's phase to Beating.
                StartScheduledBeatingLocked(progress, now);
                return;
            }

            // A successful say moves the phase to Lining. A failed one leaves it Coming, and this
            // branch does not wait on NextLineAt, so the next tick retries.
            SayVisitLineLocked(progress, now);
        }

        /// <summary>
        /// Between lines the vehicle and the distance are checked each tick. A departure resolves
        /// the visit as delivered with ranOff set, so an unpaid warning still lands in the ledger.
        /// New lines are said only once the clock reaches NextLineAt.
        /// </summary>
        private void TickVisitLiningLocked(Chapter3ArthurVisitProgress progress, float now)
        {
            // A warning paid mid-visit: Arthur finishes the lines and leaves.
            if (progress.Kind == Chapter3ArthurVisitKind.Warning && !progress.PaidMidVisit && !HasWarningDueLocked())
            {
                // Latched once, so the log fires once. ResolveVisitDeliveredLocked later passes
                // the flag on, so no warning is recorded.
                progress.PaidMidVisit = true;
                _ctx.Log("Chapter 3 Arthur warning visit: paid mid-visit; he finishes the lines.");
            }

            // The player drove off mid-lines: Arthur stops talking, the tally stands.
            if (PlayerInVehicleLocked())
            {
                ResolveVisitDeliveredLocked(progress, ranOff: true, now, "the player got into a vehicle");
                return;
            }

            // An unreadable distance is not treated as running off; only a readable distance over
            // the limit ends the visit.
            if (TryReadArthurDistanceLocked(out float distance) && distance > VisitRanOffMetres)
            {
                ResolveVisitDeliveredLocked(progress, ranOff: true, now, $"the player moved {distance:0.0} m away");
                return;
            }

            if (now < progress.NextLineAt)
            {
                return;
            }

            SayVisitLineLocked(progress, now);
        }

        /// <summary>
        /// Says the line at NextLineIndex, or resolves once every line is out. Example with three
        /// lines and ticks one second apart from t: lines go out at t, t+5 and t+10 (4.5 s rounded
        /// up to the next tick), and the call at t+15 finds index 3 equal to Count and resolves.
        /// </summary>
        private void SayVisitLineLocked(Chapter3ArthurVisitProgress progress, float now)
        {
            if (progress.NextLineIndex >= progress.Lines.Count)
            {
                ResolveVisitDeliveredLocked(progress, ranOff: false, now, "all lines delivered");
                return;
            }

            Chapter3ArthurMutationStatus status;
            string detail;
            try
            {
                status = _ctx.ArthurWorld.TrySayArthur(progress.Lines[progress.NextLineIndex], out detail);
            }
            catch (Exception ex)
            {
                status = Chapter3ArthurMutationStatus.Ambiguous; // the dispatch returned void and threw
                detail = $"threw {ex.GetType().Name}";
            }

            // Any status other than Succeeded, including Ambiguous from a throw, keeps the index
            // where it is.
            if (status != Chapter3ArthurMutationStatus.Succeeded)
            {
                // Not said: retry the same line a second later.
                progress.NextLineAt = now + 1f;
                // The index is zero-based, hence the +1 in the log.
                _ctx.Log($"Chapter 3 Arthur visit line {progress.NextLineIndex + 1} holding: {detail}");
                return;
            }

            // The index moves on before the log, so the log shows how many lines have been said:
            // the first success on a three-line visit prints 1/3.
            progress.Phase = Chapter3ArthurVisitEnginePhase.Lining;
            progress.NextLineIndex++;
            progress.NextLineAt = now + VisitLineIntervalSeconds;
            _ctx.Log($"Chapter 3 Arthur visit says line {progress.NextLineIndex}/{progress.Lines.Count}: {detail}");
        }

        /// <summary>
        /// Records at most once per visit through the Resolved flag, then always starts the leave,
        /// so a repeat call only re-issues the leave. For a warning, the log branches follow what
        /// RecordVisitDeliveredLocked writes: nothing when paid mid-visit, otherwise the ran-off or
        /// follow-up tally.
        /// </summary>
        private void ResolveVisitDeliveredLocked(Chapter3ArthurVisitProgress progress, bool ranOff, float now, string why)
        {
            if (!progress.Resolved)
            {
                progress.Resolved = true;
                RecordVisitDeliveredLocked(progress.Kind, progress.ChapterDay, ranOff, progress.PaidMidVisit);
            }

            BeginVisitLeaveLocked(progress, now);
            if (progress.PaidMidVisit && progress.Kind == Chapter3ArthurVisitKind.Warning)
            {
                _ctx.Log("Chapter 3 Arthur warning visit finished after payment (" + why + "); nothing recorded.");
            }
            else if (ranOff && progress.Kind == Chapter3ArthurVisitKind.Warning)
            {
                _ctx.Log("Chapter 3 Arthur warning visit delivered (" + why + "); Nell's ran-off text is queued.");
            }
            else if (progress.Kind == Chapter3ArthurVisitKind.Warning)
            {
                _ctx.Log("Chapter 3 Arthur warning visit delivered (" + why + "); Nell's follow-up text is queued.");
            }
            else
            {
                _ctx.Log("Chapter 3 Arthur cooperation visit delivered (" + why + ").");
            }
        }

        /// <summary>
        /// Setting Resolved without recording means any later ResolveVisitDeliveredLocked on this
        /// visit also skips the record.
        /// </summary>
        private void CancelVisitLocked(Chapter3ArthurVisitProgress progress, float now, string why)
        {
            progress.Resolved = true;
            BeginVisitLeaveLocked(progress, now);
            _ctx.Log($"Chapter 3 Arthur {Chapter3FeatureContext.DescribeVisitKind(progress.Kind)} visit cancelled: {why}.");
        }

        /// <summary>
        /// Phase and LeavingSince are set even when no walk is issued, so the Leaving branch of
        /// TickVisitActiveLocked times its 35-second check from here. The world call is made only
        /// while the pump has Arthur out (Coming or Arrived). BeginLeave follows only a Succeeded
        /// call, so a failed or thrown leave leaves the pump as it was, ready for a retry.
        /// </summary>
        private void BeginVisitLeaveLocked(Chapter3ArthurVisitProgress progress, float now)
        {
            progress.Phase = Chapter3ArthurVisitEnginePhase.Leaving;
            progress.LeavingSince = now;
            if (_ctx.ArthurPump.State == Chapter3ArthurVisitState.Coming || _ctx.ArthurPump.State == Chapter3ArthurVisitState.Arrived)
            {
                try
                {
                    if (_ctx.ArthurWorld.TryLeaveArthur(out string detail) == Chapter3ArthurMutationStatus.Succeeded)
                    {
                        _ctx.ArthurPump.BeginLeave();
                        _ctx.Log("Chapter 3 Arthur leave walk issued: " + detail);
                    }
                }
                catch
                {
                    // Re-issued by the leaving tick until he is gone.
                }
            }
        }

        /// <summary>The day-3 sequence step on owner 'ArthurVisit': Arthur attacks on sight.</summary>
        internal void StartAttackBeatingLocked()
        {
            // A beating already running makes this a no-op, before the day is read.
            if (_ctx.Beating != null)
            {
                return;
            }

            // Arthur attacks only while he is out on a visit walk or at the HQ.
            if (_ctx.ArthurPump.State != Chapter3ArthurVisitState.AtHq
                && _ctx.ArthurPump.State != Chapter3ArthurVisitState.Arrived
                && _ctx.ArthurPump.State != Chapter3ArthurVisitState.Coming)
            {
                return;
            }

            // parkArthur is true only when Arthur was Coming or Arrived; attacked at the HQ, he is
            // not parked.
            bool walkedIn = _ctx.ArthurPump.State == Chapter3ArthurVisitState.AtHq;
            // Takes the day from the live visit when there is one. Otherwise it reads the
            // canonical clock, and falls back to 0 before the chapter start or when the clock
            // cannot be read.
            int day = _ctx.VisitProgress?.ChapterDay ?? 0;
            if (_ctx.VisitProgress == null && !TryReadVisitDayLocked(out day, out _))
            {
                day = 0;
            }

            BeginBeatingLocked(Chapter3BeatingKind.Attack, day, !walkedIn);
        }

        /// <summary>
        /// Arthur arrived by the player on a beating visit: the scheduled beating
        /// delivers itself.
        /// </summary>
        private void StartScheduledBeatingLocked(Chapter3ArthurVisitProgress progress, float now)
        {
            BeginBeatingLocked(Chapter3BeatingKind.Scheduled, progress.ChapterDay, parkArthur: true);
        }

        /// <summary>
        /// Refuses silently when a beating is already running or the chapter is not active. It
        /// refuses with a log when a world is missing, this is not the host, or the player has not
        /// spawned. No refusal touches VisitProgress, so a scheduled beating visit stays Coming and
        /// retries on the next tick.
        /// </summary>
        internal void BeginBeatingLocked(Chapter3BeatingKind kind, int chapterDay, bool parkArthur)
        {
            if (_ctx.Beating != null)
            {
                return;
            }

            if (_ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
            {
                return;
            }

            IChapter3BeatingWorld? world = _ctx.BeatingWorld;
            IChapter3BeatingHq? hq = _ctx.BeatingHq;
            IChapter3ArthurWorld? arthur = _ctx.ArthurWorld;
            if (world is null || hq is null || arthur is null)
            {
                _ctx.Log("Chapter 3 Arthur beating refused: the beating worlds are not wired up.");
                return;
            }

            if (!world.IsHost)
            {
                _ctx.Log("Chapter 3 Arthur beating refused: host only.");
                return;
            }

            if (!world.IsPlayerSpawned)
            {
                _ctx.Log("Chapter 3 Arthur beating refused: the player is not spawned yet.");
                return;
            }

            if (_ctx.VisitProgress != null)
            {
                // Resolved plus the Beating phase hand the visit over: the visit engine idles on
                // it, and the beating's completion or abort clears it.
                _ctx.VisitProgress.Resolved = true;
                _ctx.VisitProgress.Phase = Chapter3ArthurVisitEnginePhase.Beating; // the engine stops; the runtime owns the face
            }

            // The beating gets the pump state and the clock at start, plus three callbacks into
            // this feature: the record, which captures this call's kind and chapterDay; the Nell
            // text log; and the park.
            _ctx.Beating = new Chapter3ArthurBeating(
                world,
                arthur,
                hq,
                kind,
                parkArthur,
                _ctx.ArthurPump.State,
                _ctx.ArthurClock(),
                _ctx.Log,
                () => RecordBeatingLocked(kind, chapterDay),
                () => _ctx.Log("Chapter 3 Arthur beating: Nell's text is queued."),
                ParkBeatingArthurLocked);
            _ctx.Log("Chapter 3 Arthur beating begins (" + (kind == Chapter3BeatingKind.Scheduled ? "scheduled" : "attack") + ").");
        }

        // ------------------------------------------------------------------
        // The beating's runtime owns its choreography; this readout relays the clock and
        // the pump state, and clears up once it is done.
        // ------------------------------------------------------------------

        internal void TickBeatingLocked()
        {
            // Called each coordinator tick. It relays the current clock and pump state to the
            // beating, and once the beating reports done it clears the beating and any visit
            // handed over to it.
            Chapter3ArthurBeating? beating = _ctx.Beating;
            if (beating is null)
            {
                return;
            }

            // A world that drops out mid-beating aborts the beating from outside rather than
            // ticking it against a missing world.
            if (_ctx.BeatingWorld is null || _ctx.BeatingHq is null || _ctx.ArthurWorld is null)
            {
                AbortBeatingLocked("a beating world went away.");
                return;
            }

            beating.Tick(_ctx.ArthurClock(), _ctx.ArthurPump.State);
            if (!beating.IsDone)
            {
                return;
            }

            // Done: the visit is settled and everything clears; a later visit starts fresh.
            if (_ctx.VisitProgress != null && _ctx.VisitProgress.Phase == Chapter3ArthurVisitEnginePhase.Beating)
            {
                // Clearing is limited to a visit in the Beating phase, the one BeginBeatingLocked
                // handed over.
                _ctx.VisitProgress = null;
            }

            _ctx.Beating = null;
        }

        /// <summary>
        /// Same clean-up as the done branch of TickBeatingLocked, but the beating is first ended
        /// through AbortOutside.
        /// </summary>
        private void AbortBeatingLocked(string reason)
        {
            Chapter3ArthurBeating? beating = _ctx.Beating;
            if (beating is null)
            {
                return;
            }

            beating.AbortOutside(reason);
            if (_ctx.VisitProgress != null && _ctx.VisitProgress.Phase == Chapter3ArthurVisitEnginePhase.Beating)
            {
                _ctx.VisitProgress = null;
            }

            _ctx.Beating = null;
        }

        /// <summary>
        /// A scene change: the in-flight beating is aborted for the unload and the visit
        /// engine is cleared.
        /// </summary>
        internal void AbortBeatingForUnloadLocked(string reason)
        {
            // Same clean-up as AbortBeatingLocked, but through the beating's unload path; with no
            // beating running it does nothing.
            Chapter3ArthurBeating? beating = _ctx.Beating;
            if (beating is null)
            {
                return;
            }

            beating.AbortForUnload(reason);
            if (_ctx.VisitProgress != null && _ctx.VisitProgress.Phase == Chapter3ArthurVisitEnginePhase.Beating)
            {
                _ctx.VisitProgress = null;
            }

            _ctx.Beating = null;
        }

        /// <summary>
        /// Runs as the record callback handed to the beating. A scheduled beating settles every
        /// BeatingDue entry; an attack adds its own record. ArthurBeatings rises by one either way,
        /// even when no entry was due.
        /// </summary>
        private void RecordBeatingLocked(Chapter3BeatingKind kind, int chapterDay)
        {
            if (_ctx.State is null)
            {
                return;
            }

            Chapter3MakeGoodLedger ledger = _ctx.State.Ledger;
            if (kind == Chapter3BeatingKind.Scheduled)
            {
                // Entries are listed once from the starting ledger. Each RecordBeatingDelivered
                // returns a new ledger that the next iteration builds on.
                foreach (Chapter3MakeGood due in ledger.Entries.Where(entry => entry.Stage == Chapter3MakeGoodStage.BeatingDue).ToList())
                {
                    ledger = Chapter3MakeGoods.RecordBeatingDelivered(ledger, due.Id, chapterDay).Ledger;
                }
            }
            else
            {
                ledger = Chapter3MakeGoods.RecordBeatingByAttack(ledger, chapterDay).Ledger;
            }

            // State is replaced as a record copy with Revision bumped, as every State write in
            // this file is.
            _ctx.State = _ctx.State with { Ledger = ledger, ArthurBeatings = _ctx.State.ArthurBeatings + 1, Revision = _ctx.State.Revision + 1 };
            _ctx.Log("Chapter 3 Arthur beating recorded (" + (kind == Chapter3BeatingKind.Scheduled ? "scheduled" : "attack") + ").");
        }

        /// <summary>
        /// The beating's park callback: the pump is updated first, and the world call's outcome is
        /// discarded.
        /// </summary>
        private void ParkBeatingArthurLocked()
        {
            _ctx.ArthurPump.ParkAfterBeating();
            _ = _ctx.ArthurWorld.TryParkArthur(out _); // best effort
        }

        // ------------------------------------------------------------------
        // Arthur's routine visits. Day, phase and conditions are canonical; the walk and the
        // day readout go through the worlds.
        // ------------------------------------------------------------------

        internal void TickArthurVisitLocked()
        {
            // Entry point for the visit engine. Without an active chapter, a state, a world or
            // authority, nothing runs and the throttle timestamp does not move.
            if (_ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null || _ctx.ArthurWorld is null || !_ctx.ArthurWorld.HasAuthority)
            {
                return;
            }

            // A beating owns the HQ stage and the canonical state this second.
            if (_ctx.Beating != null)
            {
                return;
            }

            float now = _ctx.ArthurClock();
            // Skips when less than a second has passed. A clock that has gone backwards passes the
            // test and restarts the throttle from the new value. Example: with the last tick at
            // 10.0, a tick at 10.6 skips and one at 11.0 runs; a tick at 4.0 also runs and sets
            // the mark to 4.0.
            if (now - _ctx.LastVisitTickAt < VisitTickIntervalSeconds && now >= _ctx.LastVisitTickAt)
            {
                return;
            }

            _ctx.LastVisitTickAt = now;

            if (_ctx.VisitProgress is null)
            {
                TickVisitIdleLocked();
                return;
            }

            TickVisitActiveLocked(now);
        }

        /// <summary>
        /// With no live visit, decides whether a visit, a phone call or nothing is owed. The
        /// scheduler gets the pending kind, the missed-evening count, the last attempted day, the
        /// desired kind, the calendar and the conditions result. It returns the series to store and
        /// an action.
        /// </summary>
        private void TickVisitIdleLocked()
        {
            // While Arthur is out on a walk nothing needs deciding.
            if (_ctx.ArthurPump.State == Chapter3ArthurVisitState.Coming
                || _ctx.ArthurPump.State == Chapter3ArthurVisitState.Arrived
                || _ctx.ArthurPump.State == Chapter3ArthurVisitState.Leaving)
            {
                return;
            }

            // With the cooperation job closed, the delivered latch resets.
            if (!_ctx.State.JobBoard.CooperationVisitIssued && _ctx.State.ArthurCooperationDelivered)
            {
                // Resetting the latch once the cooperation job is no longer issued lets a later
                // cooperation job earn a fresh visit.
                _ctx.State = _ctx.State with { ArthurCooperationDelivered = false, Revision = _ctx.State.Revision + 1 };
            }

            // Cooperation is wanted only while the job is issued and its visit has not yet been
            // delivered.
            Chapter3ArthurVisitKind desired = Chapter3ArthurVisitScheduler.DesiredPending(
                _ctx.State.Ledger,
                _ctx.State.JobBoard.CooperationVisitIssued && !_ctx.State.ArthurCooperationDelivered);
            if (desired == Chapter3ArthurVisitKind.None)
            {
                // Nothing is owed, so the series resets to its empty values and a future debt
                // starts counting from zero.
                ClearVisitSeriesLocked();
                return;
            }

            // Without a day reading, the series is left as it is.
            if (!TryReadVisitDayLocked(out int chapterDay, out int minuteOfDay))
            {
                return; // pre-start: nothing owed yet, by definition of the start
            }

            int missed = _ctx.State.ArthurVisitMissedEvenings;
            int last = _ctx.State.ArthurVisitLastAttemptedDay;
            Chapter3ArthurVisitDecision decision = Chapter3ArthurVisitScheduler.Decide(
                _ctx.State.ArthurVisitPending,
                missed,
                last,
                desired,
                chapterDay,
                minuteOfDay,
                TryReadVisitConditionsLocked(out string conditionDetail));

            // Phone-ladder state moves first.
            SetVisitSeriesLocked(decision.PendingKind, decision.MissedEvenings, decision.LastAttemptedDay);
            // Logs only when the scheduler raised the missed count, so repeated ticks on the same
            // evening log once.
            if (decision.MissedEvenings > missed)
            {
                _ctx.Log($"Chapter 3 Arthur {Chapter3FeatureContext.DescribeVisitKind(decision.PendingKind)} visit: the evening passed with no visit ({decision.MissedEvenings} missed).");
            }

            if (decision.Action == Chapter3ArthurVisitAction.StartVisit)
            {
                // StartVisitLocked overwrites conditionDetail with its own failure reason.
                if (!StartVisitLocked(decision.ActionKind, chapterDay, out conditionDetail))
                {
                    // A failed start is not an attempt: restore the last attempted day so a
                    // later check can retry.
                    SetVisitSeriesLocked(decision.PendingKind, decision.MissedEvenings, last);
                    return;
                }
            }
            else if (decision.Action == Chapter3ArthurVisitAction.PhoneFallback)
            {
                // The call's result is not checked here; a failed call leaves the series as the
                // scheduler set it.
                PhoneFallbackLocked(decision.ActionKind, chapterDay);
            }
        }

        /// <summary>
        /// -1 marks no attempted day. The early return keeps Revision unchanged when the series is
        /// already empty.
        /// </summary>
        private void ClearVisitSeriesLocked()
        {
            if (_ctx.State.ArthurVisitPending == Chapter3ArthurVisitKind.None
                && _ctx.State.ArthurVisitMissedEvenings == 0
                && _ctx.State.ArthurVisitLastAttemptedDay == -1)
            {
                return;
            }

            _ctx.State = _ctx.State with
            {
                ArthurVisitPending = Chapter3ArthurVisitKind.None,
                ArthurVisitMissedEvenings = 0,
                ArthurVisitLastAttemptedDay = -1,
                Revision = _ctx.State.Revision + 1
            };
        }

        /// <summary>
        /// Writes the three series fields together, and bumps Revision only when one of them
        /// differs.
        /// </summary>
        internal void SetVisitSeriesLocked(Chapter3ArthurVisitKind pending, int missed, int last)
        {
            if (_ctx.State.ArthurVisitPending == pending
                && _ctx.State.ArthurVisitMissedEvenings == missed
                && _ctx.State.ArthurVisitLastAttemptedDay == last)
            {
                return;
            }

            _ctx.State = _ctx.State with
            {
                ArthurVisitPending = pending,
                ArthurVisitMissedEvenings = missed,
                ArthurVisitLastAttemptedDay = last,
                Revision = _ctx.State.Revision + 1
            };
        }

        /// <summary>
        /// The scheduler's calendar: chapter day and minute of day, counted from the chapter's
        /// start day on the canonical clock.
        /// </summary>
        internal bool TryReadVisitDayLocked(out int chapterDay, out int minuteOfDay)
        {
            // Both outputs are 0 on every false return. Example: canonical minutes falling in
            // elapsed day 7, with StartElapsedDay 5, give chapter day 2; minutes in elapsed day 4
            // give -1 and return false. Minute of day is truncated to a whole minute.
            chapterDay = 0;
            minuteOfDay = 0;
            if (_ctx.State.StartElapsedDay is null)
            {
                return false;
            }

            if (!_ctx.TryReadCanonicalMinutesLocked(out double canonical))
            {
                return false;
            }

            int day = (int)Math.Floor(canonical / GameClock.MinutesPerDay) - _ctx.State.StartElapsedDay.Value;
            if (day < 0)
            {
                return false;
            }

            chapterDay = day;
            minuteOfDay = (int)(canonical % GameClock.MinutesPerDay);
            return true;
        }

        /// <summary>
        /// Reads the world's visit conditions, then vetoes them while the player is inside the HQ.
        /// A missing, unreadable or throwing condition source returns false with a detail naming
        /// the cause. With no HQ presence source, the inside check is skipped.
        /// </summary>
        internal bool TryReadVisitConditionsLocked(out string detail)
        {
            detail = "the visit conditions were not wired up.";
            IChapter3ArthurVisitConditions? conditions = _ctx.VisitConditions;
            if (conditions is null)
            {
                return false;
            }

            Chapter3ArthurVisitConditions? state;
            try
            {
                if (!conditions.TryRead(out state) || state is null)
                {
                    detail = "the visit conditions were unreadable.";
                    return false;
                }
            }
            catch
            {
                detail = "the visit conditions threw.";
                return false;
            }

            if (_ctx.HqPresence is not null)
            {
                bool inside;
                try
                {
                    inside = _ctx.HqPresence.PlayerInsideHq;
                }
                catch
                {
                    inside = true; // never drive the face with unknown presence
                }

                if (inside)
                {
                    detail = "the player is inside the HQ.";
                    return false;
                }
            }

            detail = state.Detail;
            // Past the HQ check, Met and its Detail come straight from the conditions read.
            return state.Met;
        }

        internal bool StartVisitLocked(Chapter3ArthurVisitKind kind, int chapterDay, out string reason)
        {
            reason = "Arthur is not parked.";
            if (_ctx.ArthurPump.State != Chapter3ArthurVisitState.Parked && _ctx.ArthurPump.State != Chapter3ArthurVisitState.AtHq)
            {
                return false;
            }

            IReadOnlyList<string>? lines = VisitLinesLocked(kind, out int amount);
            if (lines is null)
            {
                reason = "nothing is due.";
                return false;
            }

            IChapter3ArthurWorld arthur = _ctx.ArthurWorld;
            Chapter3ArthurMutationStatus status;
            try
            {
                status = arthur.TryComeArthur(out reason);
            }
            catch (Exception ex)
            {
                status = Chapter3ArthurMutationStatus.Ambiguous; // the dispatch returned void and threw
                reason = $"threw {ex.GetType().Name}";
            }

            if (status != Chapter3ArthurMutationStatus.Succeeded || !_ctx.ArthurPump.BeginCome())
            {
                // When the world call succeeded but the pump refused, the reason is replaced so
                // the log names the pump.
                if (status == Chapter3ArthurMutationStatus.Succeeded)
                {
                    reason = "the pump refused the come.";
                }

                ReportVisitStartFailureLocked(kind, reason);
                return false;
            }

            // Clearing the dedupe key means the next failure is logged even if it repeats an
            // earlier one.
            _ctx.LastVisitStartFailure = null;
            _ctx.VisitProgress = new Chapter3ArthurVisitProgress
            {
                Kind = kind,
                Phase = Chapter3ArthurVisitEnginePhase.Coming,
                Lines = lines,
                ChapterDay = chapterDay,
                AmountOwed = amount,
            };
            _ctx.Log("Chapter 3 Arthur " + Chapter3FeatureContext.DescribeVisitKind(kind) + " visit started: " + reason);
            return true;
        }

        private void ReportVisitStartFailureLocked(Chapter3ArthurVisitKind kind, string reason)
        {
            // Logs a failure only when kind or reason changes. A Warning start blocked every
            // second with "Arthur is not parked." logs once until something else happens.
            string key = $"{kind}:{reason}";
            if (key == _ctx.LastVisitStartFailure)
            {
                return;
            }

            _ctx.LastVisitStartFailure = key;
            _ctx.Log("Chapter 3 Arthur " + Chapter3FeatureContext.DescribeVisitKind(kind) + " visit holding: " + reason);
        }

        /// <summary>
        /// Returns null when nothing is due, which StartVisitLocked reports as nothing due. The
        /// amount sums the due entries of the kind: two WarningDue entries of 100 and 250 give 350,
        /// which goes into the warning lines.
        /// </summary>
        private IReadOnlyList<string>? VisitLinesLocked(Chapter3ArthurVisitKind kind, out int amount)
        {
            amount = 0;
            if (kind == Chapter3ArthurVisitKind.Cooperation)
            {
                return Chapter3ArthurCopy.CooperationLines();
            }

            if (kind == Chapter3ArthurVisitKind.Beating)
            {
                // A beating visit has no lines; the due entries gate the launch.
                List<Chapter3MakeGood> dueBeating = _ctx.State.Ledger.Entries.Where(entry => entry.Stage == Chapter3MakeGoodStage.BeatingDue).ToList();
                if (dueBeating.Count == 0)
                {
                    return null;
                }

                amount = dueBeating.Sum(entry => entry.Amount);
                // An empty, non-null list marks a beating as due; TickVisitComingLocked starts the
                // beating on arrival before any line would be said.
                return Array.Empty<string>();
            }

            List<Chapter3MakeGood> due = _ctx.State.Ledger.Entries.Where(entry => entry.Stage == Chapter3MakeGoodStage.WarningDue).ToList();
            if (due.Count == 0)
            {
                return null;
            }

            amount = due.Sum(entry => entry.Amount);
            return Chapter3ArthurCopy.WarningLines(amount);
        }

        /// <summary>
        /// The phone fallback: Arthur calls instead of visiting. The call delivers the visit's
        /// lines and the record lands as a walk would; a beating has no phone fallback.
        /// </summary>
        internal bool PhoneFallbackLocked(Chapter3ArthurVisitKind kind, int chapterDay)
        {
            // Calls instead of walking, for cooperation and warning only. A missing phone, nothing
            // due, a refused call or a throw returns false without touching state. A delivered
            // call records as a walk that was not run off.
            if (kind == Chapter3ArthurVisitKind.Beating)
            {
                _ctx.Log("Chapter 3 Arthur beating visit: no phone fallback, ever; the window widens instead.");
                return false;
            }

            IChapter3ArthurPhone? phone = _ctx.ArthurPhone;
            if (phone is null)
            {
                _ctx.Log("Chapter 3 Arthur " + Chapter3FeatureContext.DescribeVisitKind(kind) + " visit: two evenings missed, but the phone was not wired up.");
                return false;
            }

            IReadOnlyList<string> neutralLines;
            if (kind == Chapter3ArthurVisitKind.Cooperation)
            {
                neutralLines = new[] { "Nell says you keep saying no. Take the next job. That's not a request." };
            }
            else
            {
                List<Chapter3MakeGood> dueWarning = _ctx.State.Ledger.Entries.Where(entry => entry.Stage == Chapter3MakeGoodStage.WarningDue).ToList();
                if (dueWarning.Count == 0)
                {
                    return false;
                }

                neutralLines = new[] { Chapter3ArthurCopy.PhoneWarning(dueWarning.Sum(entry => entry.Amount)) };
            }

            bool accepted;
            string detail;
            try
            {
                accepted = phone.TryCall(kind, neutralLines, chapterDay, out detail);
            }
            catch (Exception ex)
            {
                accepted = false;
                detail = $"threw {ex.GetType().Name}";
            }

            if (!accepted)
            {
                _ctx.Log("Chapter 3 Arthur " + Chapter3FeatureContext.DescribeVisitKind(kind) + " call failed: " + detail);
                return false;
            }

            // paidMidVisit keeps its default of false, so a delivered warning call always records
            // the due entries and the follow-up tally.
            RecordVisitDeliveredLocked(kind, chapterDay, ranOff: false);
            if (kind == Chapter3ArthurVisitKind.Warning)
            {
                _ctx.Log("Chapter 3 Arthur warning call delivered: " + detail + " Nell's follow-up text is queued.");
            }
            else
            {
                _ctx.Log("Chapter 3 Arthur cooperation call delivered: " + detail);
            }

            return true;
        }

        /// <summary>
        /// Settles a delivered pending kind: the cooperation latch, or the warning's
        /// due entries with a ran-off or follow-up tally. A warning paid mid-visit records nothing.
        /// </summary>
        private void RecordVisitDeliveredLocked(Chapter3ArthurVisitKind kind, int chapterDay, bool ranOff, bool paidMidVisit = false)
        {
            // Cooperation sets the latch once. Beating only logs, since RecordBeatingLocked writes
            // that ledger through the beating's callback. A warning paid mid-visit stops here.
            // Otherwise each WarningDue entry is recorded delivered, and exactly one of
            // ArthurRanOffs or ArthurWarningFollowups rises, even if no entry was due.
            if (kind == Chapter3ArthurVisitKind.Cooperation)
            {
                if (!_ctx.State.ArthurCooperationDelivered)
                {
                    _ctx.State = _ctx.State with { ArthurCooperationDelivered = true, Revision = _ctx.State.Revision + 1 };
                }

                return;
            }

            if (kind == Chapter3ArthurVisitKind.Beating)
            {
                _ctx.Log("Chapter 3 Arthur beating visit resolved by the coordinator.");
                return;
            }

            if (paidMidVisit)
            {
                return;
            }

            Chapter3MakeGoodLedger ledger = _ctx.State.Ledger;
            // As in RecordBeatingLocked, entries are listed from the starting ledger and each
            // call's new ledger feeds the next.
            foreach (Chapter3MakeGood due in ledger.Entries.Where(entry => entry.Stage == Chapter3MakeGoodStage.WarningDue).ToList())
            {
                ledger = Chapter3MakeGoods.RecordWarningDelivered(ledger, due.Id, chapterDay).Ledger;
            }

            _ctx.State = ranOff
                ? _ctx.State with { Ledger = ledger, ArthurRanOffs = _ctx.State.ArthurRanOffs + 1, Revision = _ctx.State.Revision + 1 }
                : _ctx.State with { Ledger = ledger, ArthurWarningFollowups = _ctx.State.ArthurWarningFollowups + 1, Revision = _ctx.State.Revision + 1 };
        }

        /// <summary>
        /// Serves as the payment test: once no entry is WarningDue, the warning counts as paid.
        /// </summary>
        internal bool HasWarningDueLocked()
        {
            return _ctx.State.Ledger.Entries.Any(entry => entry.Stage == Chapter3MakeGoodStage.WarningDue);
        }

        internal bool HasBeatingDueLocked()
        {
            return _ctx.State.Ledger.Entries.Any(entry => entry.Stage == Chapter3MakeGoodStage.BeatingDue);
        }

        /// <summary>
        /// A missing source, a failed read, a null state or a throw all count as on foot, so an
        /// unreadable source never ends a visit. TryReadVisitConditionsLocked, by contrast, treats
        /// unknown HQ presence as inside.
        /// </summary>
        private bool PlayerInVehicleLocked()
        {
            if (_ctx.VisitConditions is null)
            {
                return false;
            }

            try
            {
                return _ctx.VisitConditions.TryRead(out Chapter3ArthurVisitConditions? state) && state is not null && !state.OnFoot;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// distance stays NaN on every false return: a read that is not Ready, a null snapshot, a
        /// NaN distance or a throw.
        /// </summary>
        private bool TryReadArthurDistanceLocked(out float distance)
        {
            distance = float.NaN;
            try
            {
                if (_ctx.ArthurWorld.TryReadArthur(out Chapter3ArthurSnapshot? snapshot) != Chapter3ArthurReadStatus.Ready || snapshot is null)
                {
                    return false;
                }

                if (float.IsNaN(snapshot.DistanceToPlayer))
                {
                    return false;
                }

                distance = snapshot.DistanceToPlayer;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Coming until the first line is said, Lining while lines remain, Leaving after resolution
        /// or cancellation, and Beating once BeginBeatingLocked takes over.
        /// </summary>
        internal enum Chapter3ArthurVisitEnginePhase
        {
            Coming,
            Lining,
            Leaving,
            Beating,
        }

        /// <summary>The live walk from the decision to its resolution and leave.</summary>
        internal sealed class Chapter3ArthurVisitProgress
        {
            public Chapter3ArthurVisitKind Kind;
            public Chapter3ArthurVisitEnginePhase Phase;
            /// <summary>
            /// Empty for a beating visit; SayVisitLineLocked reads it by NextLineIndex.
            /// </summary>
            public IReadOnlyList<string> Lines = Array.Empty<string>();
            public int NextLineIndex;
            /// <summary>
            /// ArthurClock time before which the next line is not said; also pushed one second
            /// ahead after a failed say.
            /// </summary>
            public float NextLineAt;
            /// <summary>
            /// ArthurClock time the Leaving phase began, reset on each leave re-issue.
            /// </summary>
            public float LeavingSince;
            public int AmountOwed;
            /// <summary>
            /// The chapter day the visit started on, used for its ledger records and the beating
            /// record.
            /// </summary>
            public int ChapterDay;
            /// <summary>
            /// Set on resolve, cancel or beating hand-over; it keeps ResolveVisitDeliveredLocked
            /// from recording twice.
            /// </summary>
            public bool Resolved;
            /// <summary>
            /// Set once when the warning is paid during the lines; it suppresses the warning
            /// record.
            /// </summary>
            public bool PaidMidVisit;
        }
    }
}
