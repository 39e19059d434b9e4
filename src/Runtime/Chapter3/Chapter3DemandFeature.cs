/*
 * Runs one product demand at a time against a game world. Each poll renames the family locker,
 * reads the warehouse stations to grow the set of made products and the active demand's fresh
 * count, then moves fresh product out of a locker slot into the demand and pays half its value. A
 * daily tick closes the active demand: it completes when the delivered count reaches the quantity,
 * or it is missed after its due day and a ledger transition is opened for the shortfall. The same
 * tick then issues a new demand, anchored to the latest weekly cut. All state lives in immutable
 * records that are replaced through the shared context, and each change bumps Revision; failures
 * set a single deduplicated hold key instead of throwing.
 */
using System;
using System.Linq;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Chapter3
{
    /// <summary>The demand-node feature: the clear-by-delivering product
    /// demand with its hand-over ritual (pay half), its weekly issuance, and its
    /// deadline evaluation. Every body runs under <see cref="Chapter3FeatureContext.Gate"/>
    /// — the facade's public methods hand their bodies to this feature, which mutates
    /// the shared mutable state through the context; none of it is thread-safe on its
    /// own contract.</summary>
    internal sealed class Chapter3DemandFeature
    {
        /// <summary>
        /// Shared context that supplies the state record, the demand world, the clock, the log and
        /// the hold and lock fields this feature mutates.
        /// </summary>
        private readonly Chapter3FeatureContext _ctx;
        /// <summary>
        /// Clock reading of the last credited hand-over; null means no take has been timed. It
        /// works with _lastTakeDemandId to gate ReceiptReadyLocked.
        /// </summary>
        private float? _lastTakeAtSeconds;
        private string _lastTakeDemandId;

        /// <summary>
        /// Quiet period after the latest take before a receipt counts as ready; for example, a take
        /// at 10.0 seconds is ready from 13.0.
        /// </summary>
        internal const float ReceiptQuietSeconds = 3f;

        /// <summary>
        /// Forgets the last take, so ReceiptReadyLocked returns true until the next credited
        /// hand-over.
        /// </summary>
        internal void ResetReceiptDelayLocked()
        {
            _lastTakeAtSeconds = null;
            _lastTakeDemandId = null;
        }

        internal bool ReceiptReadyLocked()
        {
            // Ready when no take is timed, when the active demand is not the one last taken
            // (including when no demand is active), or when at least ReceiptQuietSeconds have
            // passed since the take.
            return _lastTakeAtSeconds == null ||
                   _ctx.State?.ActiveDemand?.DemandId != _lastTakeDemandId ||
                   _ctx.ArthurClock() - _lastTakeAtSeconds.Value >= ReceiptQuietSeconds;
        }

        public Chapter3DemandFeature(Chapter3FeatureContext ctx)
        {
            // A null context is rejected at construction, so later members dereference _ctx
            // without checks.
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        /// <summary>One demand poll: retry the locker-name rename
        /// until it holds, then merge the warehouse station read-back into the
        /// made-products set and the active demand's fresh count.</summary>
        internal void PollDemandLocked()
        {
            var world = _ctx.DemandWorld;
            // Without a wired demand world, a poll does nothing at all.
            if (world == null) return;
            // The rename outcome does not gate the count merge; it only sets or clears its own
            // hold, so a failing rename retries on every poll.
            EnsureDemandLockerNameLocked(world);
            // The hand-over runs only after a successful station read, so it plans against a fresh
            // count merged in this same poll.
            if (!TryMergeDemandCountsLocked(world)) return;
            if (_ctx.State.ActiveDemand != null) CheckDemandHandoverLocked(world);
        }

        private void EnsureDemandLockerNameLocked(IChapter3ProductionDemandWorld world)
        {
            Release1SmallCourtesyWorldMutationStatus status;
            // A thrown exception holds under "locker-name" and skips both the clear and the
            // receipt log.
            try { status = world.TryEnsureFamilyLockerName(); }
            catch (Exception ex) { HoldDemandLocked("locker-name", "Chapter 3 demand locker rename holding: it faulted (" + ex.GetType().Name + ")."); return; }
            // Any status other than Applied counts as not yet renamed; the lowercased status name
            // goes into the hold line.
            if (status != Release1SmallCourtesyWorldMutationStatus.Applied)
            {
                HoldDemandLocked("locker-name", "Chapter 3 demand locker rename holding: it was " + status.ToString().ToLowerInvariant() + ".");
                return;
            }
            ClearDemandHoldLocked("locker-name");
            // The context flag makes the success line log once, however many later polls reapply
            // the name.
            if (!_ctx.DemandLockerNameReceiptLogged)
            {
                _ctx.DemandLockerNameReceiptLogged = true;
                OrganizedCrimeLog.Diagnostic("Chapter 3 demand locker named 'Family locker'.", _ctx.Log);
            }
        }

        private bool TryMergeDemandCountsLocked(IChapter3ProductionDemandWorld world)
        {
            Chapter3DemandStationSnapshot[] snapshots;
            try
            {
                System.Collections.Generic.IReadOnlyList<Chapter3DemandStationSnapshot> read;
                // A non-Ready status or a null list holds under "count" and returns false, which
                // skips the hand-over for this poll.
                if (world.TryReadWarehouseStations(out read) != Release1SmallCourtesyWorldReadStatus.Ready || read == null)
                {
                    HoldDemandLocked("count", "Chapter 3 demand holding: the warehouse stations were unreadable.");
                    return false;
                }
                // Null stations are dropped and the rest are copied into an array, which also
                // becomes the next baseline.
                snapshots = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Where(read, station => station != null));
            }
            catch (Exception ex) { HoldDemandLocked("count", "Chapter 3 demand holding: the station read faulted (" + ex.GetType().Name + ")."); return false; }

            // Only a "count" hold is cleared here; a hold under any other key stays in place.
            ClearDemandHoldLocked("count");
            var previous = _ctx.DemandStationBaseline;
            var demand = _ctx.State.ActiveDemand;
            // The counter compares the previous baseline with the new snapshots and returns newly
            // eligible product ids, the fresh gain for the active product, and verdict lines to
            // log.
            var result = Chapter3DemandCounter.Process(
                previous,
                snapshots,
                demand?.ProductId,
                _ctx.State.MadeProductIds);
            // The baseline is replaced on every successful read, even when nothing changed, so the
            // next poll diffs against this read.
            _ctx.DemandStationBaseline = snapshots;

            var state = _ctx.State;
            if (result.EligibilityAdds.Count > 0)
            {
                // The made set feeds only next week's pick — never the current
                // active demand.
                state = state with { MadeProductIds = Enumerable.ToArray(Enumerable.Concat(state.MadeProductIds, result.EligibilityAdds)) };
                foreach (var name in result.EligibilityAdds)
                    _ctx.Log("Chapter 3 demand eligibility: " + name + " was made in the warehouse.");
            }
            // The fresh gain counts only when a demand was active at the moment of the read.
            if (demand != null && result.FreshGain > 0)
            {
                var updated = state.ActiveDemand;
                // Example: FreshCount 4 with a gain of 3 on a quantity of 10 becomes 7, logged as
                // 7/10.
                state = state with { ActiveDemand = updated with { FreshCount = updated.FreshCount + result.FreshGain } };
                _ctx.Log($"Chapter 3 demand {updated.DemandId}: +{result.FreshGain} fresh {updated.ProductName} ({updated.FreshCount + result.FreshGain}/{updated.Quantity}).");
            }
            // Revision rises once per poll, and only when the made set or the fresh count actually
            // changed.
            if (!ReferenceEquals(state, _ctx.State))
                _ctx.State = state with { Revision = state.Revision + 1 };
            foreach (var verdict in result.Verdicts)
                _ctx.Log("Chapter 3 demand count: " + verdict);
            return true;
        }

        /// <summary>One demand-clock tick: evaluate the active
        /// demand's deadline, then attempt issuance for the latest cut. Called
        /// under the gate from the day loop, after cut evaluation, strictly once
        /// per simulated ArthurDay.</summary>
        internal void ApplyDemandTickLocked(int? chapterDay)
        {
            // A null day means there is no chapter clock yet, so the tick does nothing.
            if (chapterDay == null) return;
            // Evaluating first lets a demand that closes today free the slot for issuance in the
            // same tick.
            EvaluateDemandLocked(chapterDay.Value);
            var latest = LatestCutLocked();
            // With no cuts recorded there is nothing to anchor a new demand to.
            if (latest == null) return;
            // quiet is false, so issuance read failures set holds; the refusal message is
            // discarded.
            TryIssueDemandLocked(latest.WeekIndex, chapterDay.Value, latest, quiet: false, out _);
        }

        // The latest cut by week — the issuance anchor.
        private Chapter3WeeklyCut LatestCutLocked()
        {
            // Null entries are skipped, and on a tie in WeekIndex the first entry found is kept.
            Chapter3WeeklyCut latest = null;
            foreach (var cut in _ctx.State.Cuts.Entries)
            {
                if (cut == null) continue;
                if (latest == null || cut.WeekIndex > latest.WeekIndex) latest = cut;
            }
            return latest;
        }

        /// <summary>
        /// forceDeadline treats the demand as past due whatever the day, so a miss is recorded
        /// unless it is already fully delivered.
        /// </summary>
        internal void EvaluateDemandLocked(int chapterDay, bool forceDeadline = false)
        {
            var demand = _ctx.State.ActiveDemand;
            if (demand == null) return;
            // Completion is checked before the deadline, so a fully delivered demand completes
            // even when it is late or forced.
            if (demand.Delivered >= demand.Quantity) { CompleteDemandLocked(demand); return; }
            // The due day itself is still open; with DueDay 14, day 15 is the first day that
            // misses.
            if (!forceDeadline && chapterDay <= demand.DueDay) return;

            // Example: Quantity 20 and Delivered 8 give a shortfall of 12, and the outcome records
            // 12 × UnitValue with completed set to false.
            var shortfall = demand.Quantity - demand.Delivered;
            var transition = Chapter3MakeGoods.OpenForMissedDemand(
                _ctx.State.Ledger, demand.DemandId, shortfall, demand.UnitValue, chapterDay);
            _ctx.State = _ctx.State with
            {
                ActiveDemand = null,
                Ledger = transition.Ledger,
                LastDemandOutcome = new Chapter3DemandOutcome(
                    demand.DemandId, demand.ProductName, shortfall, shortfall * demand.UnitValue, false),
                Revision = _ctx.State.Revision + 1
            };
            // Ledger effects are logged only after the new state is in place.
            foreach (var effect in transition.Effects)
                _ctx.Log(Chapter3FeatureContext.FormatLedgerEffect(effect));
            _ctx.Log($"Chapter 3 demand {demand.DemandId} missed: {shortfall} {demand.ProductName} short at full price.");
        }

        // A demand ends by delivery only — at Delivered == Quantity.
        private void CompleteDemandLocked(Chapter3ProductionDemand demand)
        {
            // A completed outcome records no shortfall, carries the total actually paid, and
            // counts one more completed demand.
            _ctx.State = _ctx.State with
            {
                ActiveDemand = null,
                LastDemandOutcome = new Chapter3DemandOutcome(
                    demand.DemandId, demand.ProductName, 0, demand.PaidTotal, true),
                DemandsCompleted = _ctx.State.DemandsCompleted + 1,
                Revision = _ctx.State.Revision + 1
            };
            _ctx.Log($"Chapter 3 demand {demand.DemandId} complete: {demand.Quantity} {demand.ProductName} handed over, paid ${demand.PaidTotal:N0}.");
        }

        /// <summary>
        /// Refusals are checked in order. The checks for an open demand, an empty made set, no
        /// world and no ownership return a message without setting a hold. With an anchor cut, a
        /// demand already issued in this week or a day before the cut's DueDay plus IssueOffsetDays
        /// returns false silently with an empty message. A null anchor skips that timing check.
        /// </summary>
        internal bool TryIssueDemandLocked(int weekIndex, int chapterDay, Chapter3WeeklyCut anchorCut, bool quiet, out string message)
        {
            message = string.Empty;
            if (_ctx.State.ActiveDemand != null)
            {
                message = "Chapter 3 QA demand refused: demand " + _ctx.State.ActiveDemand.DemandId + " is still open.";
                return false;
            }
            // With an empty made set there is nothing the pick could choose.
            if (_ctx.State.MadeProductIds.Count == 0)
            {
                message = "Chapter 3 QA demand refused: nothing has been made in the warehouse yet.";
                return false;
            }
            var world = _ctx.DemandWorld;
            if (world == null)
            {
                message = "Chapter 3 QA demand refused: the demand world is not wired up.";
                return false;
            }
            if (!_ctx.ReadOwnership())
            {
                message = "Chapter 3 QA demand refused: the warehouse is not owned.";
                return false;
            }
            // Timing is applied only after ownership is known, so a hard refusal
            // retries on the next pass.
            if (anchorCut != null && (_ctx.State.LastDemandWeek == weekIndex || chapterDay < anchorCut.DueDay + Chapter3DemandPolicy.IssueOffsetDays))
                return false;

            string productId;
            // The pick depends on the made set and the week index; a null id is treated the same
            // as a failed pick.
            if (!Chapter3DemandPolicy.TryPickProduct(_ctx.State.MadeProductIds, weekIndex, out productId) || productId == null)
            {
                message = "Chapter 3 QA demand refused: the eligibility set picked nothing.";
                return false;
            }
            Chapter3DemandWorldProductInfo info;
            try
            {
                // A non-Ready status or null info holds under "issue-product" unless quiet.
                if (world.TryReadProductInfo(productId, out info) != Release1SmallCourtesyWorldReadStatus.Ready || info == null)
                {
                    HoldDemandIssueLocked(quiet, "product", productId + " would not read.", out message);
                    return false;
                }
            }
            catch (Exception ex) { HoldDemandIssueLocked(quiet, "product", "the product read faulted (" + ex.GetType().Name + ").", out message); return false; }
            Chapter3DemandProductType type;
            // The drug type must parse, because it decides the demand quantity.
            if (!Chapter3DemandPolicy.TryParseProductType(info.DrugTypeName, out type))
            {
                HoldDemandIssueLocked(quiet, "drug-type", info.ProductName + " has an unknown drug type (" + info.DrugTypeName + ").", out message);
                return false;
            }
            // A blank name or a negative price is refused; a zero price passes and later yields
            // zero credit.
            if (string.IsNullOrWhiteSpace(info.ProductName) || info.UnitValue < 0)
            {
                HoldDemandIssueLocked(quiet, "product", productId + " read back an unusable name or price.", out message);
                return false;
            }
            // The door anchors — rescue only, never consulted for completion.
            float anchorX, anchorY, anchorZ;
            try
            {
                // A false return or an exception holds under "issue-door"; the coordinates are
                // copied into the demand.
                if (!world.TryReadHqDoor(out anchorX, out anchorY, out anchorZ))
                {
                    HoldDemandIssueLocked(quiet, "door", "the HQ door would not read.", out message);
                    return false;
                }
            }
            catch (Exception ex) { HoldDemandIssueLocked(quiet, "door", "the HQ door read faulted (" + ex.GetType().Name + ").", out message); return false; }

            // The quantity comes from the product type alone, not from stock on hand.
            var quantity = Chapter3DemandPolicy.QuantityFor(type);
            // The id is "d" followed by the counter, and the due day is the issue day plus
            // DurationDays.
            var demand = new Chapter3ProductionDemand(
                "d" + _ctx.State.NextDemandId, productId, info.ProductName, type, quantity,
                info.UnitValue, chapterDay, chapterDay + Chapter3DemandPolicy.DurationDays, 0, 0,
                0, 0, 0,
                anchorX, anchorY, anchorZ, null);
            // Recording the week blocks a second issue in the same week, and the id counter
            // advances so ids are not reused.
            _ctx.State = _ctx.State with
            {
                ActiveDemand = demand,
                LastDemandWeek = weekIndex,
                NextDemandId = _ctx.State.NextDemandId + 1,
                Revision = _ctx.State.Revision + 1
            };
            // Success clears only issue holds; holds under other prefixes remain.
            ClearDemandIssueHoldsLocked();
            _ctx.Log($"Chapter 3 demand {demand.DemandId} issued: {quantity} {info.ProductName} due day {demand.DueDay}.");
            message = $"Chapter 3 QA: demand {demand.DemandId} issued: {quantity} {info.ProductName}, due day {demand.DueDay}.";
            return true;
        }

        /// <summary>
        /// The message is always set; quiet only skips the hold and its log line, for callers that
        /// report the message themselves.
        /// </summary>
        private void HoldDemandIssueLocked(bool quiet, string reason, string detail, out string message)
        {
            message = "Chapter 3 QA demand refused: " + detail;
            if (!quiet) HoldDemandLocked("issue-" + reason, "Chapter 3 demand holding: " + detail);
        }

        private void ClearDemandIssueHoldsLocked()
        {
            // The prefix match clears any issue hold, whatever its reason.
            if (_ctx.DemandHoldKey != null && _ctx.DemandHoldKey.StartsWith("issue-", StringComparison.Ordinal))
                _ctx.DemandHoldKey = null;
        }

        // The deliver-by-walking hand-over: read the locker → reconcile any
        // pending removal → determine the take from the demand's own counts plus the
        // read-back → remove it from the slot (sub-fence-locked) → credit cash ONLY
        // AFTER removal confirmation → update the demand. Runs from the ordinary
        // demand poll, so a missed screen close cannot strand a removed-but-uncredited
        // package. No refund path exists — a confirmed removal is done.
        private void CheckDemandHandoverLocked(IChapter3ProductionDemandWorld world)
        {
            var demand = _ctx.State.ActiveDemand;
            // Read again from state, because the count merge may have replaced the demand record.
            if (demand == null) return;
            System.Collections.Generic.IReadOnlyList<Chapter3DemandLockerSlot> slots;
            // An unreadable locker holds and leaves any pending removal untouched for a later
            // poll.
            if (!TryReadDemandLockerLocked(world, out slots))
            {
                HoldDemandHandoverLocked("unreadable", "Chapter 3 demand " + demand.DemandId + " holding: the family locker was unreadable.");
                return;
            }
            // A pending removal from an earlier pass is settled before any new take, so the same
            // packages are never removed twice.
            if (demand.PendingRemoval != null)
            {
                var outcome = ReconcileDemandPendingLocked(demand, slots);
                if (outcome == Chapter3DemandPendingOutcome.Held) return;
                if (outcome == Chapter3DemandPendingOutcome.Confirmed)
                {
                    // Confirmed credits the units already removed, with no further world mutation.
                    CreditAndRecordTakeLocked(demand, demand.PendingRemoval.Units);
                    return;
                }
                // Retry means the slot still holds its pre-removal count, so the intent is dropped
                // and a new take is planned in this pass.
                demand = ClearDemandPendingLocked(demand);
            }
            int shortfall = demand.Quantity - demand.Delivered;
            // Only fresh units not yet delivered may go. Example: Quantity 10, Delivered 4 and
            // FreshCount 6 give a shortfall of 6, a fresh count of 2, and 2 units desired.
            int fresh = Math.Max(0, demand.FreshCount - demand.Delivered);
            int desired = Math.Min(shortfall, fresh);
            // With nothing to take, stale hand-over holds are cleared and the poll ends.
            if (desired < 1) { ClearDemandHandoverHoldsLocked(); return; }
            var takes = Chapter3DemandHandover.PlanTakes(slots, demand.ProductId, desired);
            if (takes.Count == 0) { ClearDemandHandoverHoldsLocked(); return; }
            // Only the first planned take runs per poll; any remainder waits for later polls.
            var take = takes[0];
            var slot = System.Linq.Enumerable.FirstOrDefault(slots, candidate => candidate.SlotIndex == take.SlotIndex);
            // The slot is matched again by index, and its quantity and product are checked before
            // removing.
            if (slot == null || slot.Quantity < take.Packages ||
                !string.Equals(slot.ProductId, demand.ProductId, StringComparison.Ordinal))
            {
                HoldDemandHandoverLocked("vanished", "Chapter 3 demand " + demand.DemandId + " holding: the locker slot changed between reads.");
                return;
            }
            // The slot quantity read here becomes the pre-quantity that the removal is verified
            // against.
            if (!TryRemoveDemandTakeLocked(world, demand, slot.Quantity, take)) return;
            // The state's demand is used because it now carries the pending removal, which the
            // credit clears.
            CreditAndRecordTakeLocked(_ctx.State.ActiveDemand, take.Units);
        }

        private bool TryReadDemandLockerLocked(IChapter3ProductionDemandWorld world, out System.Collections.Generic.IReadOnlyList<Chapter3DemandLockerSlot> slots)
        {
            // On failure the caller sees an empty list.
            slots = Array.Empty<Chapter3DemandLockerSlot>();
            try
            {
                System.Collections.Generic.IReadOnlyList<Chapter3DemandLockerSlot> read;
                if (world.TryReadFamilyLockerSlots(out read) != Release1SmallCourtesyWorldReadStatus.Ready || read == null)
                    return false;
                // Null slots are dropped, so later lookups by index need no null checks on
                // entries.
                slots = Enumerable.ToArray(Enumerable.Where(read, slot => slot != null));
                return true;
            }
            catch { return false; }
        }

        private Chapter3DemandPendingOutcome ReconcileDemandPendingLocked(
            Chapter3ProductionDemand demand, System.Collections.Generic.IReadOnlyList<Chapter3DemandLockerSlot> slots)
        {
            var pending = demand.PendingRemoval;
            var slot = System.Linq.Enumerable.FirstOrDefault(slots, candidate => candidate.SlotIndex == pending.SlotIndex);
            // Example: pre-quantity 5 with 2 packages confirms at 3, retries at 5, and holds at
            // any other count or when the slot is missing.
            if (slot != null && slot.Quantity == pending.PreQuantity - pending.PackageCount)
            {
                _ctx.Log($"Chapter 3 demand {demand.DemandId} removal confirmed on re-read: locker slot {pending.SlotIndex} holds {slot.Quantity}.");
                return Chapter3DemandPendingOutcome.Confirmed;
            }
            if (slot != null && slot.Quantity == pending.PreQuantity) return Chapter3DemandPendingOutcome.Retry;
            HoldDemandHandoverLocked("pending-diverged", "Chapter 3 demand " + demand.DemandId + " holding: the pending removal slot changed unexpectedly; the credit waits.");
            return Chapter3DemandPendingOutcome.Held;
        }

        private Chapter3ProductionDemand ClearDemandPendingLocked(Chapter3ProductionDemand demand)
        {
            var cleared = demand with { PendingRemoval = null };
            // Dropping the intent is a state change of its own and bumps Revision.
            _ctx.State = _ctx.State with { ActiveDemand = cleared, Revision = _ctx.State.Revision + 1 };
            return cleared;
        }

        // Sub-fence-locked removal: in-memory pending intent first, then the audited
        // mutation, then verify. A confirmed removal is never refunded — on a faulted,
        // ambiguous or unverified outcome the pending intent stays and the credit waits.
        private bool TryRemoveDemandTakeLocked(
            IChapter3ProductionDemandWorld world, Chapter3ProductionDemand demand, int preQuantity, Chapter3DemandSlotTake take)
        {
            // The acquire fails while another slot is locked or when the world refuses the lock.
            if (!TryAcquireDemandSlotLockLocked(world, take.SlotIndex))
            {
                HoldDemandHandoverLocked("lock", "Chapter 3 demand " + demand.DemandId + " holding: the locker slot is busy.");
                return false;
            }
            try
            {
                // The intent is stored before the mutation, so a fault or an unclear result leaves
                // a record that reconciliation can settle.
                _ctx.State = _ctx.State with
                {
                    ActiveDemand = demand with
                    {
                        PendingRemoval = new Chapter3DemandPendingRemoval(
                            take.SlotIndex, preQuantity, take.Packages, take.Units)
                    },
                    Revision = _ctx.State.Revision + 1
                };
                Release1SmallCourtesyWorldMutationStatus status;
                // A negative delta removes take.Packages from the slot.
                try { status = world.TryChangeFamilyLockerSlotQuantity(take.SlotIndex, -take.Packages); }
                catch
                {
                    // After a fault the pending intent stays, and the next poll's reconcile
                    // decides whether to confirm it.
                    HoldDemandHandoverLocked("removal-fault", "Chapter 3 demand " + demand.DemandId + " holding: the removal faulted; will reconcile on the next pass.");
                    return false;
                }
                if (status == Release1SmallCourtesyWorldMutationStatus.Ambiguous)
                {
                    HoldDemandHandoverLocked("removal-ambiguous", "Chapter 3 demand " + demand.DemandId + " holding: the removal was ambiguous; will reconcile on the next pass.");
                    return false;
                }
                if (status != Release1SmallCourtesyWorldMutationStatus.Applied)
                {
                    // A clear non-Applied result means nothing was removed, so the intent is
                    // dropped and no credit follows.
                    ClearDemandPendingLocked(_ctx.State.ActiveDemand);
                    HoldDemandHandoverLocked("removal-" + status.ToString().ToLowerInvariant(),
                        $"Chapter 3 demand {demand.DemandId} holding: the removal was {status.ToString().ToLowerInvariant()}; the product stays yours.");
                    return false;
                }
                bool verified = false;
                System.Collections.Generic.IReadOnlyList<Chapter3DemandLockerSlot> after;
                // The result is verified by a fresh read; an unreadable locker counts as
                // unverified and keeps the intent pending.
                if (TryReadDemandLockerLocked(world, out after))
                {
                    var slotAfter = System.Linq.Enumerable.FirstOrDefault(after, candidate => candidate.SlotIndex == take.SlotIndex);
                    int expected = preQuantity - take.Packages;
                    verified = slotAfter?.Quantity == expected;
                }
                if (!verified)
                {
                    HoldDemandHandoverLocked("post-mismatch", "Chapter 3 demand " + demand.DemandId + " holding: the removal could not be verified; will reconcile on the next pass.");
                    return false;
                }
                _ctx.Log($"Chapter 3 demand {demand.DemandId} removed {take.Packages} packages ({take.Units} units) from the family locker slot {take.SlotIndex}.");
                return true;
            }
            finally
            {
                // The slot lock is released on every path, including the early returns.
                ReleaseDemandSlotLockLocked();
            }
        }

        // Cash is paid only for a CONFIRMED removal,
        // with the real sequence recorded against this exact array index — no
        // manufactured indices.
        private void CreditAndRecordTakeLocked(Chapter3ProductionDemand demand, int units)
        {
            // Half the unit value, with integer division rounding down; for example, 3 units at 25
            // give 75 / 2 = 37.
            int credit = Math.Max(0, units * demand.UnitValue / 2);
            // On a failed credit the state is unchanged, so the pending intent stays and the next
            // poll confirms it and retries the payment.
            if (credit > 0 && _ctx.CreditLocked(credit) != Chapter3WalletCredit.Credited)
            {
                HoldDemandHandoverLocked("unpaid", $"Chapter 3 demand {demand.DemandId} holding: ${credit:N0} unpaid; retrying without re-removing the product.");
                return;
            }
            // The delivered count is capped at Quantity.
            int delivered = Math.Min(demand.Quantity, demand.Delivered + units);
            // A hand-over whose receipt the presentation already queued stays its
            // own delay window (accumulating here would let a very late close
            // outlast the credited receipt).
            string previousReceiptId = Chapter3PresentationReceipt.Correlation(
                _ctx.State.PlayerId, "demand-" + demand.DemandId + "-receipt-" + demand.HandOverCount);
            bool previousQueued = Enumerable.Any(_ctx.State.PresentationReceipts,
                receipt => receipt.CorrelationId == previousReceiptId);
            // Example: the previous take was 2 units and its receipt is not yet queued, so a take
            // of 3 records 5; on the first hand-over or once that receipt is queued, it records 3.
            int countedUnits = demand.HandOverCount > 0 && !previousQueued
                ? demand.LastTakeUnits + units
                : units;
            var updated = demand with
            {
                Delivered = delivered,
                PaidTotal = demand.PaidTotal + credit,
                LastTakeUnits = countedUnits,
                HandOverCount = demand.HandOverCount + 1,
                PendingRemoval = null
            };
            _ctx.State = _ctx.State with { ActiveDemand = updated, Revision = _ctx.State.Revision + 1 };
            // This starts a new quiet window for ReceiptReadyLocked on this demand.
            _lastTakeAtSeconds = _ctx.ArthurClock();
            _lastTakeDemandId = demand.DemandId;
            ClearDemandHandoverHoldsLocked();
            _ctx.Log($"Chapter 3 demand {demand.DemandId} hand-over: {units} {demand.ProductName}, paid ${credit:N0} ({delivered}/{demand.Quantity}).");
            // The final hand-over completes the demand at once rather than waiting for the daily
            // tick.
            if (delivered >= demand.Quantity) CompleteDemandLocked(updated);
        }

        private bool TryAcquireDemandSlotLockLocked(IChapter3ProductionDemandWorld world, int slotIndex)
        {
            // Only one slot is locked at a time; a request for the slot already held counts as
            // acquired.
            if (_ctx.DemandLockedSlotIndex >= 0) return _ctx.DemandLockedSlotIndex == slotIndex;
            // The index is recorded before the world call, so an ambiguous lock can still be
            // released.
            _ctx.DemandLockedSlotIndex = slotIndex;
            try
            {
                var status = world.TrySetFamilyLockerSlotLocked(slotIndex, true);
                if (status != Release1SmallCourtesyWorldMutationStatus.Applied)
                {
                    // An ambiguous result attempts an unlock; any other refusal just forgets the
                    // index.
                    if (status == Release1SmallCourtesyWorldMutationStatus.Ambiguous) ReleaseDemandSlotLockLocked();
                    else _ctx.DemandLockedSlotIndex = -1;
                    return false;
                }
                return true;
            }
            catch { ReleaseDemandSlotLockLocked(); return false; }
        }

        // Internal so the Chapter3Runtime Release() path releases the record BEFORE
        // unparenting may follow.
        internal void ReleaseDemandSlotLockLocked()
        {
            // Nothing to release when no slot is recorded.
            if (_ctx.DemandLockedSlotIndex < 0) return;
            var world = _ctx.DemandWorld;
            // Without a world, the record is dropped because no unlock can be sent.
            if (world == null) { _ctx.DemandLockedSlotIndex = -1; return; }
            try
            {
                // If the unlock is not Applied, the index is kept so a later release retries, and
                // acquiring a different slot stays refused.
                if (world.TrySetFamilyLockerSlotLocked(_ctx.DemandLockedSlotIndex, false) != Release1SmallCourtesyWorldMutationStatus.Applied) return;
                _ctx.DemandLockedSlotIndex = -1;
            }
            catch { }
        }

        // Deduped demand diagnostics: the first occurrence of a key
        // is logged, repeats while the hold stands are silent, and recovery clears
        // the key so a recurrence is logged again.
        private void HoldDemandLocked(string key, string line)
        {
            // A repeat of the current key is silent; a different key replaces it and logs.
            if (System.StringComparer.Ordinal.Equals(_ctx.DemandHoldKey, key)) return;
            _ctx.DemandHoldKey = key;
            _ctx.Log(line);
        }

        private void ClearDemandHoldLocked(string key)
        {
            // Only the matching key is cleared, so recovery under one key leaves a different hold
            // intact.
            if (System.StringComparer.Ordinal.Equals(_ctx.DemandHoldKey, key)) _ctx.DemandHoldKey = null;
        }

        private void HoldDemandHandoverLocked(string reason, string line)
        {
            HoldDemandLocked("handover-" + reason, line);
        }

        private void ClearDemandHandoverHoldsLocked()
        {
            // The prefix match clears every hand-over hold, whatever its reason.
            if (_ctx.DemandHoldKey != null && _ctx.DemandHoldKey.StartsWith("handover-", StringComparison.Ordinal)) _ctx.DemandHoldKey = null;
        }

        // The result of reconciling a pending removal against a fresh locker read:
        // confirmed (credit it), retry (the slot is untouched, plan again), or held
        // (leave it open, no double credit).
        private enum Chapter3DemandPendingOutcome { Confirmed, Retry, Held }
    }
}
