/*
 * Owns a fixed set of officer slots and turns their state changes into native world calls,
 * refusing structural work whenever the world does not report host status. Callers request and
 * release slots by handle. Each Update tick then performs at most one structural step, such as a
 * QA patrol bind, an orphan removal, a knockout expiry, a failed-slot retry or a spawn attempt.
 * Clones whose native removal does not succeed are kept in an orphan list that still counts
 * against capacity. OnSaveStart and OnSaveComplete bracket a save: the first despawns every live
 * clone and pauses Update, and the second resumes it and reports how the respawn went. OnPreLoad,
 * OnLoadComplete and Dispose all tear everything down through one shared clear path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using OrganizedCrime.Runtime.Police;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// The roster owner: the one object that ties the pure slot machine to the native world.
    /// Every structural decision is host-gated.
    /// </summary>
    public sealed class OcOfficerRosterService : IDisposable
    {
        /// <summary>
        /// Native side of every decision; optional capabilities such as pools, patrols,
        /// dependencies and GUID ownership are detected by casting this to narrower interfaces, and
        /// almost every call is wrapped so exceptions become statuses.
        /// </summary>
        private readonly IOcOfficerWorld _world;
        /// <summary>
        /// Slot state machine: this service reads it through Snapshot and TryGetLiveClone and moves
        /// slots with the Mark* calls.
        /// </summary>
        private readonly OcOfficerRoster _roster;
        private readonly Action<string> _log;
        /// <summary>
        /// Names both the roster and the template id, so two services with different sessions use
        /// distinct template ids.
        /// </summary>
        private readonly string _sessionId;
        private readonly string _templateId;
        /// <summary>
        /// Clones whose removal returned neither Ok nor InvalidHandle; they stay here, count toward
        /// OccupiedCount and are retried one per Update tick.
        /// </summary>
        private readonly List<OcOfficerCloneRef> _orphans = new();
        /// <summary>
        /// Handles that held a live clone when a save began; entries leave when the slot settles
        /// after the save or is released.
        /// </summary>
        private readonly HashSet<int> _saveRespawnPending = new();
        /// <summary>
        /// Distinct "status: detail" strings of template failures already logged, so each different
        /// failure is logged once until a template ensure succeeds.
        /// </summary>
        private readonly HashSet<string> _templateFailures = new(StringComparer.Ordinal);
        /// <summary>
        /// Clone id mapped to the clock reading when that pending slot was first seen waiting with
        /// a registered template.
        /// </summary>
        private readonly Dictionary<string, double> _spawnReadySince = new(StringComparer.Ordinal);
        /// <summary>
        /// Clone ids already warned about as stalled, so each pending spawn warns at most once.
        /// </summary>
        private readonly HashSet<string> _spawnStallWarned = new(StringComparer.Ordinal);
        /// <summary>
        /// QA patrol requests waiting for their slot to become Active before the bind runs.
        /// </summary>
        private readonly Dictionary<int, (OcPatrolDuty Duty, OcOfficerPosition Target)> _qaPatrolRequests = new();
        private readonly Func<double> _nowMilliseconds;
        /// <summary>
        /// Tick counter handed to the roster for attempt scheduling; it advances only when
        /// UpdateCore passes its disposed, save and host gates.
        /// </summary>
        private long _updateIndex;
        /// <summary>
        /// True from OnSaveStart until OnSaveComplete or ClearAll; while set, UpdateCore,
        /// ObserveSpawnWait and PollDependencies do nothing.
        /// </summary>
        private bool _saveSuspended;
        /// <summary>
        /// Save-respawn receipt: total clones despawned, then counts of pending slots that came
        /// back Active, ended Failed, or were released before settling.
        /// </summary>
        private int _saveRespawnTotal;
        private int _saveRespawnCompleted;
        private int _saveRespawnFailed;
        private int _saveRespawnReleased;
        /// <summary>
        /// Clock reading at OnSaveComplete, used for the elapsed time in the respawn summary.
        /// </summary>
        private double _saveRespawnStarted;
        private bool _saveRespawnReporting;
        private bool _ensureWarned;
        /// <summary>
        /// Index of the game hour, floor(minutes / 60), whose template rebuild budget is being
        /// spent; null until the first clock-backed rebuild.
        /// </summary>
        private double? _rebuildHour;
        private int _rebuildsThisHour;
        private bool _rebuildCapWarned;
        private bool _removalWarned;
        private bool _disposed;

        // Template rebuilds per game hour.
        private const int TemplateRebuildsPerGameHour = 3;

        /// <summary>
        /// Public entry point; passes a null clock so the internal constructor falls back to
        /// Stopwatch.
        /// </summary>
        public OcOfficerRosterService(IOcOfficerWorld world, string? sessionId = null, Action<string>? log = null)
            : this(world, sessionId, log, null)
        {
        }

        /// <summary>
        /// Lets the caller supply the millisecond clock used for stall detection and save timing.
        /// </summary>
        internal OcOfficerRosterService(IOcOfficerWorld world, string sessionId, Action<string> log,
            Func<double> nowMilliseconds)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            // A blank session id becomes the first 8 of the 32 hex digits of a new GUID in "N"
            // format.
            _sessionId = string.IsNullOrWhiteSpace(sessionId)
                ? Guid.NewGuid().ToString("N")[..8]
                : sessionId;
            _roster = new OcOfficerRoster(_sessionId);
            // For session "ab12cd34" this yields "oc_officer_ab12cd34_template".
            _templateId = $"oc_officer_{_sessionId}_template";
            _log = log ?? (_ => { });
            // Converts Stopwatch ticks to milliseconds: timestamp * 1000 / ticks-per-second.
            _nowMilliseconds = nowMilliseconds
                               ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
            // Registers the ejection callback only when the world supports pool recovery; from
            // here on the world may call ReleasePooledClone at any time.
            OfficerPools?.SetPoolRelease(ReleasePooledClone);
        }

        /// <summary>
        /// A native pool ejected a live clone; release its slot so roster and native state cannot disagree.
        /// </summary>
        private void ReleasePooledClone(long pointer)
        {
            // Ignores ejections after disposal or while not host, leaving roster state untouched.
            if (_disposed || !IsHostSafe())
            {
                return;
            }

            // Finds the slot by comparing live clone pointers across a fresh snapshot; a pointer
            // that no slot holds is ignored.
            foreach (OcOfficerSlotSnapshot slot in _roster.Snapshot())
            {
                if (_roster.TryGetLiveClone(slot.Handle, out OcOfficerCloneRef live) && live.Pointer == pointer)
                {
                    // Goes through the normal Release path, which also unmaps the clone and asks
                    // the world to remove it.
                    Release(slot.Handle);
                    return;
                }
            }
        }

        /// <summary>
        /// Reports zero after disposal, so OccupiedCount and cap checks see an empty roster.
        /// </summary>
        public int Count => _disposed ? 0 : _roster.Count;

        public IReadOnlyList<OcOfficerSlotSnapshot> Snapshot()
        {
            return _disposed ? Array.Empty<OcOfficerSlotSnapshot>() : _roster.Snapshot();
        }

        /// <summary>
        /// Gates are checked in order (disposed, host, invalid input, cap), so the first failing
        /// gate names the status and handle stays -1 on every early refusal.
        /// </summary>
        public OcOfficerRequestStatus TryRequest(string ownerKey, OcOfficerPosition position, out int handle)
        {
            handle = -1;
            if (_disposed)
            {
                return OcOfficerRequestStatus.RefusedDisposed;
            }

            if (!IsHostSafe())
            {
                return OcOfficerRequestStatus.RefusedNotHost;
            }

            if (string.IsNullOrWhiteSpace(ownerKey) || !position.IsFinite)
            {
                return OcOfficerRequestStatus.RefusedInvalid;
            }

            // Orphans still awaiting removal take capacity: with capacity 8, 6 held slots and 2
            // orphans the request is refused.
            if (OccupiedCount >= _roster.Capacity)
            {
                return OcOfficerRequestStatus.RefusedCap;
            }

            // The current tick index lets the roster schedule the first spawn attempt relative to
            // this tick.
            return _roster.TryRequest(ownerKey, position, _updateIndex, out handle);
        }

        /// <summary>
        /// Returns false when disposed or when the roster rejects the handle; there is no host gate
        /// here, so native removal is attempted from any caller.
        /// </summary>
        public bool Release(int handle)
        {
            if (_disposed)
            {
                return false;
            }

            if (!_roster.Release(handle, out OcOfficerCloneRef? live))
            {
                return false;
            }

            // A slot still awaiting post-save respawn that is released counts as "released" in the
            // save receipt.
            if (_saveRespawnPending.Remove(handle))
            {
                _saveRespawnReleased++;
            }

            // Drops any pending QA patrol bind so BindOneQaPatrol cannot later act on a reused
            // handle.
            _qaPatrolRequests.Remove(handle);
            if (live is OcOfficerCloneRef clone)
            {
                // Unmap runs before removal; it is best-effort, and removal decides whether the
                // clone is kept as an orphan.
                TryUnmap(clone);
                RemoveOrOrphan(clone); // maybe-deferred; the orphan list carries it
            }

            return true;
        }

        /// <summary>
        /// Checks run in order: disposed, null checkpoint, Active slot with a live clone, then
        /// host; world results are collapsed to Ok or WorldFailed, with details only logged.
        /// </summary>
        public OcOfficerBindStatus TryBindToCheckpoint(
            int handle,
            object nativeCheckpoint,
            OcOfficerPosition? standPoint = null)
        {
            if (_disposed)
            {
                return OcOfficerBindStatus.Disposed;
            }

            if (nativeCheckpoint == null)
            {
                return OcOfficerBindStatus.InvalidCheckpoint;
            }

            OcOfficerSlotSnapshot? slot = FindSnapshot(handle);
            // Requires Active state and a live clone from the roster, so a Spawning or KnockedOut
            // slot reports SlotNotActive.
            if (slot == null || slot.State != OcOfficerSlotState.Active || !_roster.TryGetLiveClone(handle, out OcOfficerCloneRef live))
            {
                return OcOfficerBindStatus.SlotNotActive;
            }

            if (!IsHostSafe())
            {
                return OcOfficerBindStatus.NotHost;
            }

            try
            {
                OcOfficerWorldStatus bind = _world.TryBindToCheckpoint(live, nativeCheckpoint, standPoint, out string detail);
                if (bind != OcOfficerWorldStatus.Ok)
                {
                    _log($"OC officer {slot.CloneId}: checkpoint bind failed ({bind}: {detail}).");
                }

                return bind == OcOfficerWorldStatus.Ok ? OcOfficerBindStatus.Ok : OcOfficerBindStatus.WorldFailed;
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, not its message.
                _log($"OC officer {slot.CloneId}: checkpoint bind threw ({ex.GetType().Name}).");
                return OcOfficerBindStatus.WorldFailed;
            }
        }

        /// <summary>
        /// Read-only accessor with no host gate; any world exception yields false with a default
        /// position.
        /// </summary>
        public bool TryReadClonePosition(int handle, out OcOfficerPosition position)
        {
            position = default;
            if (_disposed)
            {
                return false;
            }

            if (!_roster.TryGetLiveClone(handle, out OcOfficerCloneRef live))
            {
                return false;
            }

            try
            {
                return _world.TryReadClonePosition(live, out position) == OcOfficerWorldStatus.Ok;
            }
            catch
            {
                // Resets the out value because the world call may have assigned it before
                // throwing.
                position = default;
                return false;
            }
        }

        /// <summary>
        /// Defaults are "unknown" and false, and they are restored on exception so callers never
        /// see values half-written by a failed call.
        /// </summary>
        public bool TryReadBehaviourState(int handle, out string activeBehaviour, out bool checkpointActive)
        {
            activeBehaviour = "unknown";
            checkpointActive = false;
            if (_disposed)
            {
                return false;
            }

            if (!_roster.TryGetLiveClone(handle, out OcOfficerCloneRef live))
            {
                return false;
            }

            try
            {
                return _world.TryReadBehaviourState(live, out activeBehaviour, out checkpointActive) == OcOfficerWorldStatus.Ok;
            }
            catch
            {
                activeBehaviour = "unknown";
                checkpointActive = false;
                return false;
            }
        }

        /// <summary>
        /// Default bound state is unbound with Unknown checkpoint kind; the same value is restored
        /// if the world throws.
        /// </summary>
        public bool TryReadBoundState(int handle, object? ocCheckpoint, out OcOfficerBoundState state)
        {
            state = new OcOfficerBoundState(false, false, OcCheckpointKind.Unknown, null);
            if (_disposed)
            {
                return false;
            }

            if (!_roster.TryGetLiveClone(handle, out OcOfficerCloneRef live))
            {
                return false;
            }

            try
            {
                return _world.TryReadBoundState(live, ocCheckpoint, out state) == OcOfficerWorldStatus.Ok;
            }
            catch
            {
                state = new OcOfficerBoundState(false, false, OcCheckpointKind.Unknown, null);
                return false;
            }
        }

        /// <summary>
        /// Default diagnostics hold an empty behaviour list and an "unknown" active name; they are
        /// rebuilt on exception.
        /// </summary>
        public bool TryReadBehaviourDiagnostics(int handle, object? ocCheckpoint, out OcOfficerBehaviourDiagnostics diagnostics)
        {
            diagnostics = new OcOfficerBehaviourDiagnostics(Array.Empty<OcOfficerBehaviourInfo>(), "unknown",
                new OcOfficerCheckpointDetail(false, false, "unknown", OcCheckpointKind.Unknown));
            if (_disposed)
            {
                return false;
            }

            if (!_roster.TryGetLiveClone(handle, out OcOfficerCloneRef live))
            {
                return false;
            }

            try
            {
                return _world.TryReadBehaviourDiagnostics(live, ocCheckpoint, out diagnostics) == OcOfficerWorldStatus.Ok;
            }
            catch
            {
                diagnostics = new OcOfficerBehaviourDiagnostics(Array.Empty<OcOfficerBehaviourInfo>(), "unknown",
                    new OcOfficerCheckpointDetail(false, false, "unknown", OcCheckpointKind.Unknown));
                return false;
            }
        }

        /// <summary>
        /// Not tied to any slot; the third world output is discarded and only the leak flag is
        /// returned.
        /// </summary>
        public bool TryReadNativeLeak(string nativeLabel, out bool leaked)
        {
            leaked = false;
            if (_disposed)
            {
                return false;
            }

            try
            {
                return _world.TryReadNativeLeak(nativeLabel, out leaked, out _) == OcOfficerWorldStatus.Ok;
            }
            catch
            {
                leaked = false;
                return false;
            }
        }

        // ---- Update ----
        public void Update()
        {
            // The finally block runs the stall observer and the save receipt even when UpdateCore
            // returns early or throws; an exception still propagates afterwards.
            try
            {
                UpdateCore();
            }
            finally
            {
                ObserveSpawnWait();
                CompleteSaveRespawnIfReady();
            }
        }

        /// <summary>
        /// Read-only stall check: if any queued/spawning slot makes no progress for 30 seconds while
        /// the template is ready, log once per slot. Diagnostic only — never requeues silently.
        /// </summary>
        private void ObserveSpawnWait()
        {
            // Pending means Requested or Spawning; the snapshot is taken before the gates so the
            // gate check can test for an empty list.
            OcOfficerSlotSnapshot[] pending = _roster.Snapshot()
                .Where(slot => slot.State is OcOfficerSlotState.Requested or OcOfficerSlotState.Spawning).ToArray();
            // Any failed gate clears all timers, so stall timing restarts from zero once
            // conditions recover; a save, for example, resets every timer.
            if (_disposed || _saveSuspended || pending.Length == 0 ||
                !IsHostSafe() || TryReadTemplate(out OcOfficerTemplateStatus template) != OcOfficerWorldStatus.Ok ||
                !template.Registered)
            {
                _spawnReadySince.Clear();
                _spawnStallWarned.Clear();
                return;
            }

            HashSet<string> ids = pending.Select(slot => slot.CloneId).ToHashSet(StringComparer.Ordinal);
            // Drops timers for clone ids that are no longer pending; a retry mints a new clone id,
            // so a retried slot starts a fresh timer.
            foreach (string gone in _spawnReadySince.Keys.Where(id => !ids.Contains(id)).ToArray())
            {
                _spawnReadySince.Remove(gone);
                _spawnStallWarned.Remove(gone);
            }

            double now = _nowMilliseconds();
            foreach (OcOfficerSlotSnapshot slot in pending)
            {
                if (!_spawnReadySince.TryGetValue(slot.CloneId, out double since))
                {
                    // First sighting only records the time, so the 30 s window is measured from
                    // when the template was seen ready, not from the request.
                    _spawnReadySince[slot.CloneId] = now;
                }
                else if (now - since > 30000 && _spawnStallWarned.Add(slot.CloneId))
                {
                    _log(
                        $"Warning: OC officer {slot.CloneId} ({slot.OwnerKey}): spawn work stalled more than 30s after template ready; " +
                        $"state={slot.State}, attempts={slot.Attempts}, pending removals={_orphans.Count}.");
                }
            }
        }

        /// <summary>
        /// Runs at most one structural step per tick; knockout detection covers every slot, then
        /// each later stage returns as soon as it acts, giving priority to QA bind, orphan removal,
        /// knockout expiry, failed retry and spawn.
        /// </summary>
        private void UpdateCore()
        {
            if (_disposed || _saveSuspended)
            {
                return;
            }

            if (!IsHostSafe())
            {
                return;
            }

            // Pool polling failures are swallowed so a faulty pool cannot stop the tick.
            try { (_world as IOcOfficerPoolWorld)?.PollOfficerPools(); } catch { }
            _updateIndex++;
            // A QA patrol bind attempt uses up the whole tick.
            if (BindOneQaPatrol())
            {
                return;
            }

            IReadOnlyList<OcOfficerSlotSnapshot> snapshot = _roster.Snapshot();
            // One host clock read serves the whole tick; a null clock disables every clock-based decision.
            double minutes = 0d;
            // The clock is read only when there are slots; when the read fails, clock stays false
            // and minutes stays 0.
            bool clock = snapshot.Count > 0 && TryReadMinutes(out minutes);

            // 1. Detect knockouts among held slots.
            foreach (OcOfficerSlotSnapshot slot in snapshot)
            {
                // Automatic patrol slots are skipped here; only Active slots that still have a
                // live clone are probed.
                if (slot.OwnerKey.StartsWith("patrol:auto:", StringComparison.Ordinal) || slot.State != OcOfficerSlotState.Active
                    || !_roster.TryGetLiveClone(slot.Handle, out OcOfficerCloneRef live))
                {
                    continue;
                }

                OcOfficerWorldStatus knocked = TryReadKnockedOut(live, out bool isKnockedOut);
                if (knocked == OcOfficerWorldStatus.InvalidHandle)
                {
                    // InvalidHandle means the native clone no longer exists, so the slot is marked
                    // knocked out even without a clock, using time 0 in that case.
                    _log($"OC officer {slot.CloneId}: clone is gone; its slot requeues.");
                    _roster.MarkKnockedOut(slot.Handle, clock ? minutes : 0d);
                }
                else if (knocked == OcOfficerWorldStatus.Ok && isKnockedOut && clock)
                {
                    // A live knockout is recorded only with a clock reading, so its expiry timer
                    // starts at a real game time.
                    _roster.MarkKnockedOut(slot.Handle, minutes);
                }
            }

            // 2. One orphan removal attempt per tick (bounds memory while the native remove defers).
            if (_orphans.Count > 0)
            {
                // Only the first orphan is retried, and the tick ends whether or not that
                // succeeds; while any orphan remains, stages 3 to 5 do not run.
                RemoveOrphan(_orphans[0]);
                return;
            }

            // 3. Expire knocked-out holds past the removal window.
            if (clock)
            {
                foreach (OcOfficerSlotSnapshot slot in snapshot)
                {
                    // Example: knocked out at minute 600 with window W, the slot expires on the
                    // first tick where minutes reach 600 + W.
                    if (slot.State == OcOfficerSlotState.KnockedOut && slot.KnockedOutGameMinutes is double since
                        && minutes - since >= OcOfficerRoster.KnockoutRespawnMinutes)
                    {
                        ExpireKnockedOut(slot);
                        return;
                    }
                }

                // 4. Failed retries the host clock has let through.
                foreach (OcOfficerSlotSnapshot slot in snapshot)
                {
                    if (slot.State == OcOfficerSlotState.Failed && _roster.IsRetryDue(slot.Handle, minutes))
                    {
                        // The retry gets a freshly minted clone id; the tick ends whether or not
                        // the roster accepted the retry.
                        if (_roster.MarkRetryFromFailed(slot.Handle, _roster.MintCloneId(), _updateIndex))
                        {
                            _log($"OC officer slot {slot.Handle} ({slot.OwnerKey}) retrying after 30 game minutes.");
                        }

                        return;
                    }
                }
            }

            // 5. One spawn attempt per tick for the first due slot.
            foreach (OcOfficerSlotSnapshot slot in snapshot)
            {
                // Scheduling is keyed by tick index, not game time, so spawning continues without
                // a clock.
                if (_roster.IsAttemptDue(slot.Handle, _updateIndex))
                {
                    // A missing clock is passed as null, which makes TrySpendTemplateRebuild allow
                    // template rebuilds without a limit.
                    SpawnOne(slot, clock ? minutes : (double?)null);
                    return;
                }
            }
        }

        // ---- Walk-away (save) and world reset ----
        public void OnSaveStart()
        {
            // A second OnSaveStart while already suspended is ignored, so the first receipt
            // survives.
            if (_disposed || _saveSuspended)
            {
                return;
            }

            // The receipt is reset before QaPatrolStop releases QA patrol slots, so those releases
            // do not count as post-save releases.
            ResetSaveRespawnReceipt();
            QaPatrolStop();
            foreach (OcOfficerSlotSnapshot slot in _roster.Snapshot().Where(slot => slot.HasLiveClone))
            {
                // Patrols are unbound while clones are still live; a failure is logged only when
                // the world actually supports patrols, because otherwise NotReady is expected.
                OcOfficerWorldStatus patrolCleanup = TryUnbindPatrol(slot.Handle, out string patrolDetail);
                if (_world is IOcPatrolWorld && patrolCleanup != OcOfficerWorldStatus.Ok)
                {
                    _log($"OC officer [{slot.Handle}]: save patrol cleanup {patrolCleanup}: {patrolDetail}; removal will retry.");
                }
            }

            int despawned = 0;
            foreach (OcOfficerSlotSnapshot slot in _roster.Snapshot().Where(slot => slot.HasLiveClone))
            {
                // Handles are captured before SuspendForSave changes the slots, so the receipt
                // knows which slots to wait on.
                _saveRespawnPending.Add(slot.Handle);
            }

            foreach (OcOfficerCloneRef clone in _roster.SuspendForSave())
            {
                // Failed removals go to the orphan list, which UpdateCore only retries after
                // OnSaveComplete lifts the suspension.
                RemoveOrOrphan(clone); // evidence-unknown removals retry through the orphan list
                despawned++;
            }

            _saveSuspended = true;
            // The total is the number of clones SuspendForSave returned, which is reported
            // alongside the pending-handle results.
            _saveRespawnTotal = despawned;
            OrganizedCrimeLog.Diagnostic($"OC officers: despawned {despawned} for save.", _log);
        }

        public void OnSaveComplete()
        {
            // Only acts after a matching OnSaveStart.
            if (_disposed || !_saveSuspended)
            {
                return;
            }

            _saveSuspended = false; // Update resumes
            _saveRespawnStarted = _nowMilliseconds();
            _saveRespawnReporting = true;
            // Checked immediately so a save with nothing pending reports at once instead of
            // waiting for the next Update.
            CompleteSaveRespawnIfReady();
        }

        private void CompleteSaveRespawnIfReady()
        {
            if (_disposed || _saveSuspended || !_saveRespawnReporting)
            {
                return;
            }

            // Each pending handle is classified: gone means released, Active with a clone means
            // completed, Failed means failed; anything else keeps waiting.
            foreach (int handle in _saveRespawnPending.ToArray())
            {
                OcOfficerSlotSnapshot? slot = FindSnapshot(handle);
                if (slot == null) { _saveRespawnReleased++; }
                else if (slot.State == OcOfficerSlotState.Active && slot.HasLiveClone) { _saveRespawnCompleted++; }
                else if (slot.State == OcOfficerSlotState.Failed) { _saveRespawnFailed++; }
                else { continue; }
                _saveRespawnPending.Remove(handle);
            }

            // The summary is held back until every pending slot settles; with 3 pending, 2 Active
            // and 1 still Spawning, it waits for the third.
            if (_saveRespawnPending.Count > 0)
            {
                return;
            }

            // Clamped at zero in case the clock reads earlier than the start; formatted to one
            // decimal with invariant culture, so 1234.56 becomes "1234.6".
            string restoreMilliseconds = Math.Max(0, _nowMilliseconds() - _saveRespawnStarted)
                .ToString("F1", CultureInfo.InvariantCulture);
            OrganizedCrimeLog.Diagnostic(
                $"OC officers: respawned {_saveRespawnCompleted} after save in {restoreMilliseconds} ms " +
                $"(requested={_saveRespawnTotal}, failed={_saveRespawnFailed}, released={_saveRespawnReleased}).",
                _log);
            ResetSaveRespawnReceipt();
        }

        /// <summary>
        /// Clears the receipt and stops reporting until the next OnSaveComplete.
        /// </summary>
        private void ResetSaveRespawnReceipt()
        {
            _saveRespawnPending.Clear();
            _saveRespawnReporting = false;
            _saveRespawnTotal = _saveRespawnCompleted = _saveRespawnFailed = _saveRespawnReleased = 0;
        }

        public void OnPreLoad()
        {
            if (_disposed)
            {
                return;
            }

            // Pre-load teardown; the roster itself stays usable for new requests.
            ClearAll();
        }

        public void OnLoadComplete()
        {
            if (_disposed)
            {
                return;
            }

            ClearAll();
            // After load, native warning suppression is also reset so new problems are logged
            // again.
            try { (_world as IOcOfficerPoolWorld)?.ResetOfficerPoolWarnings(); } catch { }
            try { (_world as IOcOfficerDependencyWorld)?.ResetDependencyWarnings(); } catch { }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before clearing so the pool callback and public calls refuse during
            // and after teardown.
            _disposed = true;
            ClearAll();
        }

        public IReadOnlyList<string> QaStatus()
        {
            // Exceptions from status building become a single line naming only the exception type.
            try
            {
                return QaStatusCore();
            }
            catch (Exception ex)
            {
                return new[] { "officers status unavailable: " + ex.GetType().Name + "." };
            }
        }

        public Chapter3QaResult QaSpawn(int count)
        {
            try
            {
                if (_disposed)
                {
                    return new Chapter3QaResult(false, "Chapter 3 QA officers spawn refused: the roster is disposed.");
                }

                if (!IsHostSafe())
                {
                    return new Chapter3QaResult(false, "Chapter 3 QA officers spawn refused: host only.");
                }

                // Accepts 1 to 8 officers per call.
                if (count < 1 || count > 8)
                {
                    return new Chapter3QaResult(false, "Chapter 3 QA officers spawn refused: n must be 1-8.");
                }

                if (TryReadPlayerPose(out OcOfficerPosition player, out float playerYaw) != OcOfficerWorldStatus.Ok)
                {
                    return new Chapter3QaResult(false, "Chapter 3 QA officers spawn refused: no player pose.");
                }

                int accepted = 0;
                int refused = 0;
                for (int i = 0; i < count; i++)
                {
                    OcOfficerPosition target = QaSpawnPosition(player, playerYaw, i, count);
                    // Owner keys "qa:0", "qa:1", ... identify these slots for QaClear; any
                    // non-Accepted status counts as refused.
                    OcOfficerRequestStatus status = TryRequest($"qa:{i}", target, out _);
                    if (status == OcOfficerRequestStatus.Accepted)
                    {
                        accepted++;
                    }
                    else
                    {
                        refused++;
                    }
                }

                // A partial acceptance still reports success; only zero accepted is a failure.
                return accepted == 0
                    ? new Chapter3QaResult(false, $"Chapter 3 QA officers spawn refused: 0 of {count} accepted.")
                    : new Chapter3QaResult(true, $"Chapter 3 QA officers spawn: {accepted} of {count} accepted ({refused} refused).");
            }
            catch (Exception ex)
            {
                return new Chapter3QaResult(false, "Chapter 3 QA officers spawn refused: " + ex.GetType().Name + ".");
            }
        }

        public Chapter3QaResult QaClear()
        {
            try
            {
                if (_disposed)
                {
                    return new Chapter3QaResult(false, "Chapter 3 QA officers clear refused: the roster is disposed.");
                }

                // No host gate: matching slots are released through Release wherever this runs.
                int released = 0;
                foreach (OcOfficerSlotSnapshot slot in _roster.Snapshot())
                {
                    // The "qa:" prefix also matches "qa:patrol:" owners, so QA patrol slots are
                    // cleared as well.
                    if (slot.OwnerKey.StartsWith("qa:", StringComparison.Ordinal) && Release(slot.Handle))
                    {
                        released++;
                    }
                }

                return new Chapter3QaResult(true, $"Chapter 3 QA officers clear: released {released} slots.");
            }
            catch (Exception ex)
            {
                return new Chapter3QaResult(false, "Chapter 3 QA officers clear refused: " + ex.GetType().Name + ".");
            }
        }

        internal int PendingRemovalCount => _orphans.Count;

        /// <summary>
        /// Dependency polling is skipped while disposed, suspended for save or not host, and its
        /// failures are swallowed.
        /// </summary>
        internal void PollDependencies()
        {
            if (_disposed || _saveSuspended || !IsHostSafe()) return;
            try { (_world as IOcOfficerDependencyWorld)?.PollDependencies(); } catch { }
        }

        /// <summary>
        /// Null unless the world supports pool recovery.
        /// </summary>
        internal IOcOfficerPoolRecoveryWorld? OfficerPools => _world as IOcOfficerPoolRecoveryWorld;
        /// <summary>
        /// Held slots plus orphans still awaiting removal; this is the figure TryRequest compares
        /// against capacity.
        /// </summary>
        internal int OccupiedCount => Count + PendingRemovalCount;
        internal void SetPatrolCapacity(int capacity) => _roster.SetPatrolCapacity(capacity);

        /// <summary>
        /// Duty per handle comes from the owner key for automatic patrols, then from a pending QA
        /// request, then from the world patrol that holds the slot's live clone; slots matching
        /// none are left out.
        /// </summary>
        internal IReadOnlyDictionary<int, OcPatrolDuty> PatrolDuties()
        {
            var result = new Dictionary<int, OcPatrolDuty>();
            if (_disposed) return result;
            IReadOnlyList<OcPatrolSnapshot> patrols = _world is IOcPatrolWorld designations
                ? designations.PatrolSnapshot() : Array.Empty<OcPatrolSnapshot>();
            foreach (OcOfficerSlotSnapshot slot in _roster.Snapshot())
            {
                if (slot.OwnerKey.StartsWith("patrol:auto:", StringComparison.Ordinal))
                {
                    // "patrol:auto:Vehicle:3" maps to Vehicle, and any other "patrol:auto:" key
                    // maps to Foot.
                    result[slot.Handle] = slot.OwnerKey.StartsWith("patrol:auto:Vehicle:", StringComparison.Ordinal)
                        ? OcPatrolDuty.Vehicle : OcPatrolDuty.Foot;
                }
                else if (_qaPatrolRequests.TryGetValue(slot.Handle, out var qa))
                {
                    result[slot.Handle] = qa.Duty;
                }
                else if (_roster.TryGetLiveClone(slot.Handle, out var live))
                {
                    // Matches the patrol whose officer equals this slot's live clone reference.
                    OcPatrolSnapshot? state = patrols.FirstOrDefault(designation => designation.Officer == live);
                    if (state is not null) result[slot.Handle] = state.Duty;
                }
            }
            return result;
        }

        internal OcOfficerWorldStatus TryReadPatrolState(int handle, out OcPatrolCloneState state)
        {
            state = new(false, false);
            // Disposed and not-host both report NotHost.
            if (_disposed || !IsHostSafe()) return OcOfficerWorldStatus.NotHost;
            if (!_roster.TryGetLiveClone(handle, out OcOfficerCloneRef live)) return OcOfficerWorldStatus.InvalidHandle;
            if (_world is not IOcPatrolWorld patrols) return OcOfficerWorldStatus.NotReady;
            try { return patrols.TryReadPatrolState(live, out state); }
            catch { return OcOfficerWorldStatus.Failed; }
        }

        internal OcOfficerWorldStatus TryBindPatrol(int handle, OcPatrolDuty duty, OcOfficerPosition target, out string detail)
        {
            detail = "patrol binding unavailable";
            if (_disposed) return OcOfficerWorldStatus.Rejected;
            if (!IsHostSafe()) return OcOfficerWorldStatus.NotHost;
            if (_world is not IOcPatrolWorld designations) return OcOfficerWorldStatus.NotReady;
            OcOfficerSlotSnapshot? snapshot = FindSnapshot(handle);
            // A missing slot gives a null state, which is not Active, so unknown handles report
            // InvalidHandle.
            if (snapshot?.State != OcOfficerSlotState.Active || !_roster.TryGetLiveClone(handle, out OcOfficerCloneRef live)) return OcOfficerWorldStatus.InvalidHandle;
            try { return designations.TryBindPatrol(live, duty, target, out detail); }
            catch (Exception ex) { detail = ex.GetType().Name; return OcOfficerWorldStatus.Failed; }
        }

        internal OcOfficerWorldStatus TryUnbindPatrol(int handle, out string detail)
        {
            detail = "patrol binding unavailable";
            if (_disposed) return OcOfficerWorldStatus.Rejected;
            if (!IsHostSafe()) return OcOfficerWorldStatus.NotHost;
            if (_world is not IOcPatrolWorld designations) return OcOfficerWorldStatus.NotReady;
            // Unlike binding, unbinding needs only a live clone, not an Active slot.
            if (!_roster.TryGetLiveClone(handle, out OcOfficerCloneRef live)) return OcOfficerWorldStatus.InvalidHandle;
            try { return designations.TryUnbindPatrol(live, out detail); }
            catch (Exception ex) { detail = ex.GetType().Name; return OcOfficerWorldStatus.Failed; }
        }

        internal Chapter3QaResult QaPatrolHere(OcPatrolDuty duty)
        {
            // Needs host, a patrol-capable world and a finite player position and yaw.
            if (_disposed || !IsHostSafe()) return new Chapter3QaResult(false, "patrol refused: host only, live roster required.");
            if (_world is not IOcPatrolWorld) return new Chapter3QaResult(false, "patrol refused: world has no patrol binding.");
            if (TryReadPlayerPose(out OcOfficerPosition player, out float playerYaw) != OcOfficerWorldStatus.Ok ||
                !player.IsFinite || !float.IsFinite(playerYaw))
                return new Chapter3QaResult(false, "patrol refused: no finite player pose.");

            // A fresh owner per call keeps manual ownership distinct from auto reconciliation.
            OcOfficerRequestStatus request = TryRequest(
                $"qa:patrol:{Guid.NewGuid():N}", QaSpawnPosition(player, playerYaw, 0, 1), out int handle);
            if (request != OcOfficerRequestStatus.Accepted)
                return new Chapter3QaResult(false, $"patrol refused: {request}.");
            // The stored target is the player position, not the spawn point; BindOneQaPatrol uses
            // it once the slot is Active.
            _qaPatrolRequests.Add(handle, (duty, player));
            return new Chapter3QaResult(true, $"patrol {duty}: requested fresh clone [{handle}]; binding runs after spawn. Use oc_ch3 patrol status.");
        }

        internal Chapter3QaResult QaPatrolStop()
        {
            if (_disposed || !IsHostSafe()) return new Chapter3QaResult(false, "patrol stop refused: host only, live roster required.");
            int released = 0;
            foreach (OcOfficerSlotSnapshot slot in _roster.Snapshot())
            {
                // Only manual QA patrol slots are touched; automatic patrols are left alone.
                if (!slot.OwnerKey.StartsWith("qa:patrol:", StringComparison.Ordinal)) continue;
                _qaPatrolRequests.Remove(slot.Handle);
                if (Release(slot.Handle)) released++;
            }
            // Success means the world reports no patrols still in "cleanup pending" after the
            // releases.
            var pending = _world is IOcPatrolWorld designations
                ? designations.PatrolSnapshot().Count(patrol => patrol.State == "cleanup pending") : 0;
            return new Chapter3QaResult(pending == 0, $"patrol stop: released {released} QA slots; cleanup pending {pending} (see status).");
        }

        internal IReadOnlyList<string> QaPatrolStatus()
        {
            if (_disposed || !IsHostSafe()) return new[] { "patrol status: host only, live roster required." };
            var result = new List<string>();
            IReadOnlyList<OcPatrolSnapshot> patrols = _world is IOcPatrolWorld designations
                ? designations.PatrolSnapshot() : Array.Empty<OcPatrolSnapshot>();
            // Summary line first, then group and pool lines when the world supports patrols, then
            // per-slot lines.
            result.Add($"patrols: {patrols.Count}; leased cars {patrols.Count(p => p.CarLeased)}; waiting QA binds {_qaPatrolRequests.Count}.");
            if (_world is IOcPatrolWorld groups)
            {
                result.Add($"OC patrol groups={groups.PatrolGroupCount()} (owned references); native group tracking=UNKNOWN.");
                result.AddRange(groups.PatrolPoolStatus());
            }
            foreach (OcOfficerSlotSnapshot slot in _roster.Snapshot())
            {
                if (!_roster.TryGetLiveClone(slot.Handle, out OcOfficerCloneRef live))
                {
                    // A QA patrol slot without a live clone yet is listed with placeholders; other
                    // clone-less slots are omitted.
                    if (slot.OwnerKey.StartsWith("qa:patrol:", StringComparison.Ordinal))
                        result.Add($"[{slot.Handle}] {slot.CloneId}: {slot.State}, duty pending, route pending, car leased=False.");
                    continue;
                }
                OcPatrolSnapshot? patrol = patrols.FirstOrDefault(p => p.Officer == live);
                // Non-QA slots appear only when a world patrol holds their clone.
                if (patrol is null && !slot.OwnerKey.StartsWith("qa:patrol:", StringComparison.Ordinal)) continue;
                result.Add($"[{slot.Handle}] {slot.CloneId}: duty={patrol?.Duty.ToString() ?? "none"}, route={patrol?.Route ?? "none"}, car leased={patrol?.CarLeased ?? false}, state={patrol?.State ?? "unbound"}.");

                OcOfficerBehaviourDiagnostics diagnostics;
                if (TryReadBehaviourDiagnostics(slot.Handle, null, out diagnostics))
                {
                    result.Add("  stack: " + string.Join("; ", diagnostics.EnabledTopFirst.Select(b => $"{b.Name} p{b.Priority} enabled={b.Enabled} active={b.Active}")));
                    result.Add("  active: " + diagnostics.ActiveName + ".");
                }
                else
                {
                    result.Add("  stack: unknown.");
                }
            }
            // A patrol is listed as an orphan when no roster slot's live clone equals its officer.
            foreach (OcPatrolSnapshot patrol in patrols.Where(p => !_roster.Snapshot().Any(s => _roster.TryGetLiveClone(s.Handle, out var id) && id == p.Officer)))
                result.Add($"orphan {patrol.Officer.Pointer}: duty={patrol.Duty}, route={patrol.Route}, car leased={patrol.CarLeased}, state={patrol.State}.");
            return result;
        }

        private bool BindOneQaPatrol()
        {
            // Iterates a copy because entries are removed inside the loop.
            foreach (var pending in _qaPatrolRequests.ToArray())
            {
                OcOfficerSlotSnapshot? slot = FindSnapshot(pending.Key);
                // Requests for vanished slots are dropped; a Failed slot is also released so its
                // capacity returns.
                if (slot is null || slot.State == OcOfficerSlotState.Failed)
                {
                    _qaPatrolRequests.Remove(pending.Key);
                    if (slot is not null) Release(pending.Key);
                    continue;
                }
                if (slot.State != OcOfficerSlotState.Active) continue;
                // The request is removed before binding, so each QA patrol gets a single bind
                // attempt.
                _qaPatrolRequests.Remove(pending.Key);
                OcOfficerWorldStatus result = TryBindPatrol(pending.Key, pending.Value.Duty, pending.Value.Target, out string detail);
                _log($"OC patrol [{pending.Key}]: {result}; {detail}.");
                // A failed bind releases the slot rather than leaving an unbound QA clone.
                if (result != OcOfficerWorldStatus.Ok) Release(pending.Key);
                return true;
            }
            return false;
        }

        private IReadOnlyList<string> QaStatusCore()
        {
            if (_disposed)
            {
                return new[] { "officers: the roster is disposed." };
            }

            List<string> lines = new();
            lines.Add($"OC officers: {Count}/{_roster.Capacity} slots held (session {_sessionId}, {(IsHostSafe() ? "host" : "not host")}).");

            if (TryReadTemplate(out OcOfficerTemplateStatus template) == OcOfficerWorldStatus.Ok)
            {
                // Registered wins over Present; a template that is neither is reported as absent.
                lines.Add($"template: {template.TemplateId ?? "unknown"}, PrefabId {template.PrefabId}, {(template.Registered ? "registered" : template.Present ? "present, not registered" : "absent")}.");
            }
            else
            {
                lines.Add("template: unknown.");
            }

            if (TryReadCounts(out OcOfficerNativeCounts counts) == OcOfficerWorldStatus.Ok)
            {
                lines.Add($"native: Officers {counts.Officers}, NPCRegistry {counts.Registry}.");
            }
            else
            {
                lines.Add("native counts unavailable.");
            }

            bool player = TryReadPlayerPose(out OcOfficerPosition playerPose, out _) == OcOfficerWorldStatus.Ok;
            bool clock = TryReadMinutes(out double minutes);

            foreach (OcOfficerSlotSnapshot slot in _roster.Snapshot())
            {
                // Live clone position first; the slot's last target when the clone is unreadable.
                OcOfficerPosition position = slot.Position;
                // Each slot is measured against the player when the pose is known; otherwise the
                // line says the pose is unknown.
                if (slot.HasLiveClone && _roster.TryGetLiveClone(slot.Handle, out OcOfficerCloneRef liveClone)
                    && TryReadPosition(liveClone, out OcOfficerPosition live) == OcOfficerWorldStatus.Ok)
                {
                    position = live;
                }

                string line = $"[{slot.Handle}] {slot.OwnerKey} {slot.State} {slot.CloneId} attempts {slot.Attempts} " +
                              $"at ({position.X:F1}, {position.Y:F1}, {position.Z:F1})" +
                              (player ? $" {position.DistanceTo(playerPose):F1} m from player" : " (player pose unknown)");
                if (slot.State == OcOfficerSlotState.KnockedOut)
                {
                    // With current minute 700 and knockout at 640 this reads "knocked out 60 min
                    // ago"; without a clock it says so.
                    line += clock && slot.KnockedOutGameMinutes is double since
                        ? $"; knocked out {minutes - since:F0} min ago"
                        : "; knocked out (clock unknown)";
                }

                lines.Add(line + ".");

                if (slot.HasLiveClone && _world is IOcOfficerAttachmentDiagnostics attachments
                    && _roster.TryGetLiveClone(slot.Handle, out OcOfficerCloneRef attachmentClone))
                {
                    // Attachment diagnostics appear only for worlds that provide them and only for
                    // slots with a live clone.
                    lines.Add($"[{slot.Handle}] {slot.CloneId} {OcOfficerAttachmentStatus.Read(attachments, attachmentClone)}.");
                }
                if (slot.HasLiveClone && _world is IOcOfficerDependencyWorld dependencies
                    && _roster.TryGetLiveClone(slot.Handle, out OcOfficerCloneRef dependencyClone))
                {
                    // A dependency read that throws becomes an "unknown" line instead of aborting
                    // the whole status.
                    try { lines.Add($"[{slot.Handle}] {slot.CloneId} pointer={dependencyClone.Pointer} {dependencies.ReadDependencies(dependencyClone)}."); }
                    catch { lines.Add($"[{slot.Handle}] {slot.CloneId} dependencies: unknown."); }
                }
            }
            if (_world is IOcOfficerDependencyWorld pooledDependencies)
            {
                // Orphans are listed so clones still awaiting removal remain visible.
                foreach (OcOfficerCloneRef orphan in _orphans)
                {
                    try { lines.Add($"orphan pointer={orphan.Pointer} {pooledDependencies.ReadDependencies(orphan)}."); }
                    catch { lines.Add($"orphan pointer={orphan.Pointer} dependencies: unknown."); }
                }
            }
            return lines;
        }

        // ---- Internals ----
        private OcOfficerSlotSnapshot? FindSnapshot(int handle)
        {
            // Linear scan over a fresh snapshot; returns null for an unknown handle, and each call
            // takes a new snapshot.
            foreach (OcOfficerSlotSnapshot slot in _roster.Snapshot())
            {
                if (slot.Handle == handle)
                {
                    return slot;
                }
            }

            return null;
        }

        private static OcOfficerPosition QaSpawnPosition(OcOfficerPosition player, float playerYaw, int index, int count)
        {
            // Yaw is in degrees; forward is (sin, cos) in the X/Z plane and right is (cos, -sin).
            double radians = playerYaw * Math.PI / 180d;
            double forwardX = Math.Sin(radians);
            double forwardZ = Math.Cos(radians);
            // Spreads officers 1.5 m apart, centred on the player's line of sight; for count 3,
            // indices 0..2 give -1.5, 0 and 1.5.
            double lateral = (index - (count - 1) / 2d) * 1.5;
            // Each officer stands 3 m ahead of the player and faces back toward them: (yaw + 720)
            // % 360 - 180 maps yaw 90 to -90 and yaw 0 to -180.
            return new OcOfficerPosition(
                (float)(player.X + forwardX * 3d + forwardZ * lateral),
                player.Y,
                (float)(player.Z + forwardZ * 3d - forwardX * lateral),
                (float)((playerYaw + 180d + 540d) % 360d - 180d));
        }

        /// <summary>
        /// Caps template rebuilds at three per game hour; without a clock the rebuild is always
        /// allowed.
        /// </summary>
        private bool TrySpendTemplateRebuild(double? minutes)
        {
            if (minutes is not double now)
            {
                return true;
            }

            // Minute 125 falls in hour 2 and minute 180 in hour 3, so the budget refills at each
            // new game hour.
            double hour = Math.Floor(now / 60d);
            // A null hour differs from any value, so the first clock-backed call opens a window.
            if (_rebuildHour != hour)
            {
                _rebuildHour = hour;
                _rebuildsThisHour = 0;
                _rebuildCapWarned = false;
            }

            // The fourth rebuild in the same hour is refused and warns once; the fault is then
            // charged to the slot as a failed attempt.
            if (_rebuildsThisHour >= TemplateRebuildsPerGameHour)
            {
                if (!_rebuildCapWarned)
                {
                    _rebuildCapWarned = true;
                    _log($"OC officer template: rebuild cap ({TemplateRebuildsPerGameHour} per game hour) reached; the fault counts against the slot.");
                }

                return false;
            }

            _rebuildsThisHour++;
            return true;
        }

        private void SpawnOne(OcOfficerSlotSnapshot snapshot, double? minutes)
        {
            // The template must be ensured before any clone spawns; success clears both warning
            // suppressions.
            OcOfficerWorldStatus ensure = TryEnsureTemplate(out string ensureDetail);
            if (ensure == OcOfficerWorldStatus.Ok)
            {
                _ensureWarned = false;
                _templateFailures.Clear();
                // If the roster will not move the slot to Spawning, nothing is spawned this tick.
                if (!_roster.MarkSpawning(snapshot.Handle, _updateIndex))
                {
                    return;
                }

                OcOfficerWorldStatus spawn = TrySpawnClone(snapshot.Position, snapshot.CloneId, out OcOfficerCloneRef live, out string detail);
                if (spawn == OcOfficerWorldStatus.Ok)
                {
                    _roster.MarkActive(snapshot.Handle, live);
                    return;
                }

                // A template fault within budget destroys the template so the next ensure rebuilds
                // it, and the aborted attempt is not counted.
                if (spawn == OcOfficerWorldStatus.TemplateFault && TrySpendTemplateRebuild(minutes))
                {
                    TryDestroyTemplate();
                    _roster.MarkSpawnAborted(snapshot.Handle, _updateIndex);
                    _log($"OC officer {snapshot.CloneId}: template fault ({detail}); template rebuilt, attempt not counted.");
                    return;
                }

                // Any other failure is counted; the slot is then re-read to see whether the roster
                // moved it to Failed.
                _roster.MarkAttemptFailed(snapshot.Handle, _updateIndex, minutes);
                OcOfficerSlotSnapshot? after = FindSnapshot(snapshot.Handle);
                if (after?.State == OcOfficerSlotState.Failed)
                {
                    _log($"OC officer slot {snapshot.Handle} ({snapshot.OwnerKey}) spawn failed after 3 attempts; slot retries in 30 game minutes. Last: {detail}");
                    return;
                }

                _log($"OC officer {snapshot.CloneId}: spawn attempt {after?.Attempts} failed ({spawn}: {detail}).");
                return;
            }

            // NotReady and NotHost are treated as waiting; other ensure failures are logged once
            // per distinct status and detail.
            if (ensure != OcOfficerWorldStatus.NotReady && ensure != OcOfficerWorldStatus.NotHost)
            {
                if (_templateFailures.Add($"{ensure}: {ensureDetail}"))
                {
                    _log($"Warning: OC officer template failed ({ensure}: {ensureDetail}); spawn work waits.");
                }

                return;
            }

            // The waiting message is logged once until an ensure succeeds.
            if (!_ensureWarned)
            {
                _ensureWarned = true;
                _log($"OC officer template not ready ({ensure}: {ensureDetail}); spawn work waits.");
            }
        }

        private void ExpireKnockedOut(OcOfficerSlotSnapshot snapshot)
        {
            // The old clone must be gone before a respawn; InvalidHandle counts as already gone.
            if (_roster.TryGetLiveClone(snapshot.Handle, out OcOfficerCloneRef live))
            {
                OcOfficerWorldStatus removed = TryRemove(live, out string detail);
                if (removed != OcOfficerWorldStatus.Ok && removed != OcOfficerWorldStatus.InvalidHandle)
                {
                    if (!_removalWarned)
                    {
                        _removalWarned = true;
                        _log($"OC officer {snapshot.CloneId}: knocked-out removal failed ({removed}: {detail}); retrying.");
                    }

                    // On failure the slot stays KnockedOut and stage 3 tries again on a later
                    // tick, with one shared warning.
                    return;
                }

                _removalWarned = false;
            }

            // The respawn uses a freshly minted clone id.
            if (_roster.MarkRespawnRequested(snapshot.Handle, _roster.MintCloneId(), _updateIndex, out _))
            {
                _log($"OC officer {snapshot.CloneId}: knocked out for 120 game minutes; respawning.");
            }
        }

        private void RemoveOrOrphan(OcOfficerCloneRef live)
        {
            OcOfficerWorldStatus removed = TryRemove(live, out _);
            // Ok and InvalidHandle both mean the clone no longer needs removing.
            if (removed == OcOfficerWorldStatus.Ok || removed == OcOfficerWorldStatus.InvalidHandle)
            {
                _removalWarned = false;
                return;
            }

            // Any other result keeps the reference for retry by UpdateCore.
            _orphans.Add(live);
        }

        private void RemoveOrphan(OcOfficerCloneRef orphan)
        {
            OcOfficerWorldStatus removed = TryRemove(orphan, out string detail);
            if (removed == OcOfficerWorldStatus.Ok || removed == OcOfficerWorldStatus.InvalidHandle)
            {
                // Removed by reference equality from the list head that UpdateCore passed in.
                _orphans.Remove(orphan);
                _removalWarned = false;
                return;
            }

            if (!_removalWarned)
            {
                _removalWarned = true;
                _log($"OC officer orphan removal failed ({removed}: {detail}); retrying.");
            }
        }

        /// <summary>
        /// Full teardown: local tracking is cleared, world-side GUIDs, patrols and the swap map are
        /// cleared, then the roster is emptied and its clones removed if possible.
        /// </summary>
        private void ClearAll()
        {
            ResetSaveRespawnReceipt();
            _templateFailures.Clear();
            _spawnReadySince.Clear();
            _spawnStallWarned.Clear();
            _qaPatrolRequests.Clear();
            try { (_world as IOcOfficerGuidWorld)?.ClearOwnedGuids(); } catch { }
            try { (_world as IOcPatrolWorld)?.ClearPatrols(); } catch { }
            TryClearSwapMap();

            // Captured before Clear so the not-host log can say how many slots were dropped.
            int held = _roster.Count;
            IReadOnlyList<OcOfficerCloneRef> cleared = _roster.Clear();
            // Without host status, clones and orphans are dropped without any native removal and
            // the flags are reset.
            if (!IsHostSafe())
            {
                _orphans.Clear();
                _saveSuspended = false;
                _removalWarned = false;
                _ensureWarned = false;
                _log($"OC officer clear: no server is up; dropped {held} held slot(s) without removal.");
                return;
            }

            foreach (OcOfficerCloneRef clone in cleared)
            {
                OcOfficerWorldStatus removed = TryRemove(clone, out string detail);
                if (removed != OcOfficerWorldStatus.Ok && removed != OcOfficerWorldStatus.InvalidHandle)
                {
                    _log($"OC officer clear: removal failed ({removed}: {detail}).");
                }
            }

            // Orphans get one removal attempt each and are dropped regardless of the result.
            foreach (OcOfficerCloneRef orphan in _orphans)
            {
                TryRemove(orphan, out _);
            }

            _orphans.Clear();
            _saveSuspended = false;
            _removalWarned = false;
            _ensureWarned = false;
            // The template is destroyed last, after every clone built from it has had a removal
            // attempt.
            TryDestroyTemplate();
        }

        private bool IsHostSafe()
        {
            try
            {
                // A throwing IsHost counts as not host, so every host-gated path refuses.
                return _world.IsHost;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false with minutes 0 when the world lacks a clock reading or throws.
        /// </summary>
        private bool TryReadMinutes(out double minutes)
        {
            minutes = 0;
            try
            {
                return _world.TryReadGameMinutes(out minutes) == OcOfficerWorldStatus.Ok;
            }
            catch
            {
                minutes = 0;
                return false;
            }
        }

        /// <summary>
        /// Exceptions map to Failed, which the knockout scan ignores.
        /// </summary>
        private OcOfficerWorldStatus TryReadKnockedOut(OcOfficerCloneRef live, out bool knockedOut)
        {
            knockedOut = false;
            try
            {
                return _world.TryReadKnockedOut(live, out knockedOut);
            }
            catch
            {
                return OcOfficerWorldStatus.Failed;
            }
        }

        /// <summary>
        /// The session template id is passed on each call; the world reports whether it is ready.
        /// </summary>
        private OcOfficerWorldStatus TryEnsureTemplate(out string detail)
        {
            detail = string.Empty;
            try
            {
                return _world.TryEnsureTemplate(_templateId, out _, out detail);
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name;
                return OcOfficerWorldStatus.Failed;
            }
        }

        /// <summary>
        /// Exceptions map to Failed with the type name as detail, so SpawnOne counts them as
        /// ordinary attempt failures.
        /// </summary>
        private OcOfficerWorldStatus TrySpawnClone(OcOfficerPosition position, string cloneId, out OcOfficerCloneRef live, out string detail)
        {
            live = default;
            detail = string.Empty;
            try
            {
                return _world.TrySpawnClone(position, cloneId, out live, out detail);
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name;
                return OcOfficerWorldStatus.Failed;
            }
        }

        /// <summary>
        /// On patrol-capable worlds the clone is unbound first, and a failed unbind is returned as
        /// the removal result so the caller keeps the clone for retry.
        /// </summary>
        private OcOfficerWorldStatus TryRemove(OcOfficerCloneRef live, out string detail)
        {
            detail = string.Empty;
            try
            {
                if (_world is IOcPatrolWorld patrols)
                {
                    OcOfficerWorldStatus unbind = patrols.TryUnbindPatrol(live, out detail);
                    if (unbind != OcOfficerWorldStatus.Ok) return unbind;
                }

                return _world.TryRemoveClone(live, out detail);
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name;
                return OcOfficerWorldStatus.Failed;
            }
        }

        private void TryUnmap(OcOfficerCloneRef live)
        {
            try
            {
                _world.TryUnmapClone(live, out _);
            }
            catch
            {
                // Unmap is best-effort; removal owns correctness.
            }
        }

        /// <summary>
        /// Clears the world's clone swap mapping during teardown; errors are ignored.
        /// </summary>
        private void TryClearSwapMap()
        {
            try
            {
                _world.TryClearSwapMap(out _);
            }
            catch
            {
                // Best-effort, as TryUnmap.
            }
        }

        /// <summary>
        /// Failures and exceptions are logged but not rethrown, so teardown continues.
        /// </summary>
        private void TryDestroyTemplate()
        {
            try
            {
                OcOfficerWorldStatus status = _world.TryDestroyTemplate(out string detail);
                if (status != OcOfficerWorldStatus.Ok)
                {
                    _log($"OC officer template destroy failed ({status}: {detail}).");
                }
            }
            catch (Exception ex)
            {
                _log("OC officer template destroy threw (" + ex.GetType().Name + ").");
            }
        }

        private OcOfficerWorldStatus TryReadTemplate(out OcOfficerTemplateStatus template)
        {
            // Default status is absent and unregistered with prefab id 0.
            template = new OcOfficerTemplateStatus(false, false, 0, null);
            try
            {
                return _world.TryReadTemplateStatus(out template);
            }
            catch
            {
                return OcOfficerWorldStatus.Failed;
            }
        }

        private OcOfficerWorldStatus TryReadCounts(out OcOfficerNativeCounts counts)
        {
            // Defaults of -1 mark the counts as unread.
            counts = new OcOfficerNativeCounts(-1, -1);
            try
            {
                return _world.TryReadNativeCounts(out counts);
            }
            catch
            {
                return OcOfficerWorldStatus.Failed;
            }
        }

        /// <summary>
        /// Position and yaw default to zero when the world fails or throws.
        /// </summary>
        private OcOfficerWorldStatus TryReadPlayerPose(out OcOfficerPosition position, out float yaw)
        {
            position = default;
            yaw = 0;
            try
            {
                return _world.TryReadPlayerPose(out position, out yaw);
            }
            catch
            {
                return OcOfficerWorldStatus.Failed;
            }
        }

        /// <summary>
        /// Used by status output to prefer the live position over the slot's stored target.
        /// </summary>
        private OcOfficerWorldStatus TryReadPosition(OcOfficerCloneRef live, out OcOfficerPosition position)
        {
            position = default;
            try
            {
                return _world.TryReadClonePosition(live, out position);
            }
            catch
            {
                return OcOfficerWorldStatus.Failed;
            }
        }
    }
}
