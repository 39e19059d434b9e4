/*
 * Runs checkpoints around one owned property, on the host only, in step with the chief's pressure
 * tier. Each throttled Update first picks a target property once per game day and records it
 * through the host runtime. Reconcile then asks the planner which baked spots and which native
 * checkpoint should be active, spawns or despawns at most one checkpoint per game minute, and
 * drives the officers of every tracked checkpoint. QA commands add test checkpoints that get
 * officers but are never reconciled. Save and load hooks reset the throttle, mark binds stale or
 * drop all local records; world calls go through wrappers that turn exceptions into failure
 * statuses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OrganizedCrime.Core.Diagnostics;
using OrganizedCrime.Core.Scheduling;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Owns two label-keyed sets of spawned checkpoints, reconciled ones and QA test ones. A single
    /// instance is driven by Update plus the save/load hooks; after Dispose every public method
    /// returns early or returns a refusal.
    /// </summary>
    public sealed class Chapter3CheckpointService : IDisposable
    {
        /// <summary>
        /// Per-checkpoint record. The officer arrays are parallel and indexed by officer slot
        /// 0..OfficersPerCheckpoint-1, so slot i's handle, bind state, behaviour name, distance and
        /// bind start all live at index i.
        /// </summary>
        private sealed class ManagedCheckpoint
        {
            public string Label { get; set; } = string.Empty;
            public string WorldHandle { get; set; } = string.Empty;
            public Chapter3CheckpointSpot Spot { get; set; } = new Chapter3CheckpointSpot(string.Empty, 0f, 0f, 0f, 0f);
            /// <summary>
            /// Forms the first part of the roster owner key "{OwnerPrefix}:{Label}:{slot}", which
            /// keeps managed and test officers for the same label apart.
            /// </summary>
            public string OwnerPrefix { get; set; } = ManagedOwnerPrefix;
            /// <summary>
            /// The literal initializers here and for OfficerActiveName hold exactly two entries, so
            /// they must match OfficersPerCheckpoint if that constant changes.
            /// </summary>
            public int[] OfficerHandles { get; set; } = { NoHandle, NoHandle };
            public Chapter3BindState[] OfficerBindState { get; set; } = new Chapter3BindState[OfficersPerCheckpoint];
            public string[] OfficerActiveName { get; set; } = { "unknown", "unknown" };
            public double?[] OfficerDistanceM { get; set; } = new double?[OfficersPerCheckpoint];
            public double?[] BindStartMinutes { get; set; } = new double?[OfficersPerCheckpoint];
            /// <summary>
            /// Cached on the first successful non-empty read and never refreshed for the life of
            /// the record.
            /// </summary>
            public IReadOnlyList<Chapter3StandPoint>? StandPoints { get; set; }
        }

        /// <summary>
        /// Minutes past the start of a game day before the daily pick may run; 360 is 06:00 on the
        /// 1440-minute day that MaybePick assumes.
        /// </summary>
        private const double PickHourMinutes = 360.0;
        internal const int OfficersPerCheckpoint = 2;
        private const int NoHandle = -1;
        private const string ManagedOwnerPrefix = "checkpoint";
        private const string TestOwnerPrefix = "checkpoint-test";
        /// <summary>
        /// An officer counts as bound only within this many metres of its stand, measured in 3D
        /// including height.
        /// </summary>
        private const double BindNearMeters = 3.0;
        /// <summary>
        /// Game minutes after the first successful bind before a still-unbound slot logs a timeout
        /// and restarts its timer.
        /// </summary>
        private const double BindTimeoutGameMinutes = 20.0;

        private readonly IChapter3CheckpointHost _runtime;
        private readonly Release1ChiefService _chief;
        private readonly IProductionActivityMissionWorld _world;
        private readonly IChapter3CheckpointWorld _checkpoints;
        private readonly OcOfficerRosterService _roster;
        private readonly Action<string> _log;
        private readonly GameHourGate _throttle = new GameHourGate();
        private readonly OnceLog _warned;
        /// <summary>
        /// Checkpoints spawned by Reconcile, keyed by baked spot label with ordinal comparison.
        /// </summary>
        private readonly Dictionary<string, ManagedCheckpoint> _managed =
            new Dictionary<string, ManagedCheckpoint>(StringComparer.Ordinal);
        /// <summary>
        /// QA checkpoints, kept apart so Reconcile never despawns them and QaClearTests never
        /// touches managed ones.
        /// </summary>
        private readonly Dictionary<string, ManagedCheckpoint> _tests =
            new Dictionary<string, ManagedCheckpoint>(StringComparer.Ordinal);
        /// <summary>
        /// Labels the planner last wanted active; reported by Snapshot even while spawning lags
        /// behind.
        /// </summary>
        private IReadOnlyList<string> _activeLabels = Array.Empty<string>();
        /// <summary>
        /// Floor of the game minute in which the last successful spawn or despawn happened; used to
        /// limit structural changes to one per minute.
        /// </summary>
        private double? _lastStructuralMinute;
        /// <summary>
        /// Native checkpoint location last passed to AssertNative, recorded even when that call
        /// failed.
        /// </summary>
        private string? _assertedNative;
        /// <summary>
        /// Set after a load so the next pick ignores the 06:00 rule; cleared once a pick for today
        /// succeeds or is already stored.
        /// </summary>
        private bool _needsPostLoadPick;
        private bool _disposed;

        public Chapter3CheckpointService(
            IChapter3CheckpointHost runtime,
            Release1ChiefService chief,
            IProductionActivityMissionWorld world,
            IChapter3CheckpointWorld checkpoints,
            OcOfficerRosterService roster,
            Action<string>? log = null)
        {
            // Every dependency is required; only the log may be null, and then it becomes a no-op
            // so later calls never check it.
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _chief = chief ?? throw new ArgumentNullException(nameof(chief));
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _checkpoints = checkpoints ?? throw new ArgumentNullException(nameof(checkpoints));
            _roster = roster ?? throw new ArgumentNullException(nameof(roster));
            _log = log ?? (_ => { });
            // Built on the same sink, so deduplicated warnings reach the same log as pick
            // messages.
            _warned = new OnceLog(_log);
        }

        /// <summary>
        /// One pass of the host loop: pick, reconcile managed checkpoints, then service test
        /// checkpoints. Non-host machines do nothing here.
        /// </summary>
        public void Update()
        {
            if (_disposed) return;
            if (!IsHost()) return;
            // An unreadable clock gives null minutes rather than stopping; later steps then skip
            // the pick, skip the timeout checks and do not rate-limit spawns.
            var gameMinutes = _world.TryReadCanonicalTotalMinutes(out var minutes) == Release1SmallCourtesyWorldReadStatus.Ready
                ? (double?)minutes : null;
            // The gate receives both the clock and the state revision; when it refuses, the whole
            // pass is skipped.
            if (!_throttle.TryPass(gameMinutes, _runtime.State?.Revision ?? -1L)) return;
            // Day index from total minutes, e.g. 3180 minutes on a 1440-minute day gives day 2.
            int? today = gameMinutes is double resolved ? (int)Math.Floor(resolved / OrganizedCrime.Core.Time.GameClock.MinutesPerDay) : null;
            // Picking runs before Reconcile so a new target written this pass is read by Reconcile
            // in the same pass.
            MaybePick(gameMinutes, today);
            Reconcile(gameMinutes);
            // Test checkpoints only get officers; they have no desired set, so nothing here spawns
            // or removes them.
            foreach (var test in _tests.Values)
                EnsureOfficers(test, gameMinutes);
        }

        public void OnSaveStart()
        {
            if (_disposed) return;
            // Clearing the gate lets the first Update after the save run without waiting for it to
            // pass again.
            _throttle.Clear();
        }

        public void OnSaveComplete()
        {
            if (_disposed) return;
            _throttle.Clear();
            // The save may have disturbed world behaviour, so every held officer is re-checked
            // from Binding without losing its roster handle.
            MarkBindsStale(_managed);
            MarkBindsStale(_tests);
        }

        /// <summary>
        /// Resets bind progress for every slot but keeps OfficerHandles, so officers are
        /// re-verified rather than re-requested.
        /// </summary>
        private static void MarkBindsStale(Dictionary<string, ManagedCheckpoint> set)
        {
            foreach (var checkpoint in set.Values)
                for (var i = 0; i < OfficersPerCheckpoint; i++)
                {
                    checkpoint.OfficerBindState[i] = Chapter3BindState.Binding;
                    // Clearing the start time means the timeout restarts from the next successful
                    // bind.
                    checkpoint.BindStartMinutes[i] = null;
                    checkpoint.OfficerActiveName[i] = "unknown";
                    checkpoint.OfficerDistanceM[i] = null;
                }
        }

        public void OnPreLoad()
        {
            if (_disposed) return;
            // Drops all local tracking before the load replaces the world; no world or roster call
            // is made here.
            ClearLocal();
        }

        public void OnLoadComplete()
        {
            if (_disposed) return;
            _throttle.Clear();
            // A loaded game may be past 06:00 with no pick stored for today, so the flag makes the
            // next pick run at once.
            _needsPostLoadPick = true;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Clears local records only; checkpoints and officers are not despawned or released
            // through this service.
            ClearLocal();
        }

        /// <summary>
        /// QA: spawns a test checkpoint at the baked spot with this exact label (ordinal match).
        /// Each refusal returns a message and leaves state unchanged.
        /// </summary>
        public Chapter3QaResult QaSpawnTest(string label)
        {
            if (_disposed)
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint test refused: Chapter 3 is not active.");
            if (string.IsNullOrWhiteSpace(label))
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint test refused: a label is required.");
            if (!IsHost())
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint test refused: not host.");
            var spot = Chapter3CheckpointSpots.Baked.FirstOrDefault(
                entry => string.Equals(entry.Label, label, StringComparison.Ordinal));
            if (spot is null)
                return new Chapter3QaResult(false,
                    $"Chapter 3 QA checkpoint test refused: unknown spot '{label}'.");
            // Duplicates are refused here because TrySpawnInto would overwrite the record and lose
            // track of the earlier world handle.
            if (_tests.ContainsKey(label))
                return new Chapter3QaResult(false,
                    $"Chapter 3 QA checkpoint test refused: a test checkpoint '{label}' already exists.");
            if (!TrySpawnInto(_tests, TestOwnerPrefix, label, spot))
                return new Chapter3QaResult(false,
                    $"Chapter 3 QA checkpoint test refused: the spawn failed for '{label}'.");
            return new Chapter3QaResult(true, $"Test checkpoint spawned: {label}.");
        }

        /// <summary>
        /// QA: like QaSpawnTest but at an arbitrary pose, so the label need not match any baked
        /// spot.
        /// </summary>
        public Chapter3QaResult QaSpawnTestAt(string label, float x, float y, float z, float yawDegrees)
        {
            if (_disposed)
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint test refused: Chapter 3 is not active.");
            if (string.IsNullOrWhiteSpace(label))
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint test refused: a label is required.");
            if (!IsHost())
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint test refused: not host.");
            if (_tests.ContainsKey(label))
                return new Chapter3QaResult(false,
                    $"Chapter 3 QA checkpoint test refused: a test checkpoint '{label}' already exists.");
            var spot = new Chapter3CheckpointSpot(label, x, y, z, yawDegrees);
            if (!TrySpawnInto(_tests, TestOwnerPrefix, label, spot))
                return new Chapter3QaResult(false,
                    $"Chapter 3 QA checkpoint test refused: the spawn failed for '{label}'.");
            return new Chapter3QaResult(true, $"Test checkpoint spawned: {label}.");
        }

        /// <summary>
        /// QA: reads the player camera, formats that pose as a source line for a baked spot, then
        /// spawns a test checkpoint there.
        /// </summary>
        public Chapter3QaResult QaSpotHere(string label)
        {
            if (_disposed)
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint spot here refused: Chapter 3 is not active.");
            if (string.IsNullOrWhiteSpace(label))
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint spot here refused: a label is required.");
            if (!IsHost())
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint spot here refused: not host.");
            if (TryReadCameraPose(out var pose) != Chapter3CheckpointWorldStatus.Ok)
                return new Chapter3QaResult(false,
                    "Chapter 3 QA checkpoint spot here refused: the camera pose could not be read.");
            // Invariant culture with two decimals, e.g. label dock at x 12.3456 gives "new
            // Chapter3CheckpointSpot(\"dock\", 12.35f, ...", whatever the machine locale.
            var line = string.Format(CultureInfo.InvariantCulture,
                "new Chapter3CheckpointSpot(\"{0}\", {1:F2}f, {2:F2}f, {3:F2}f, {4:F2}f),",
                label, pose.X, pose.Y, pose.Z, pose.YawDegrees);
            var result = QaSpawnTestAt(label, pose.X, pose.Y, pose.Z, pose.YawDegrees);
            // The source line is prefixed in both outcomes so the pose is still captured when the
            // spawn fails.
            return new Chapter3QaResult(result.Ok, result.Ok
                ? line + $" Test checkpoint spawned: {label}."
                : line + $" Test checkpoint spawn failed: {result.Message}");
        }

        /// <summary>
        /// QA: removes every test checkpoint in ordinal label order. There is no host check here,
        /// unlike the spawn commands.
        /// </summary>
        public Chapter3QaResult QaClearTests()
        {
            if (_disposed)
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint clear refused: Chapter 3 is not active.");
            var removed = 0;
            var failed = new List<string>();
            // Keys are copied with ToList because TryRemoveFrom removes from the dictionary during
            // the loop.
            foreach (var label in _tests.Keys.OrderBy(label => label, StringComparer.Ordinal).ToList())
            {
                if (TryRemoveFrom(_tests, label)) removed++;
                else failed.Add(label);
            }
            // Any failure makes the whole result false, yet the checkpoints that did go stay
            // removed and failed ones remain tracked for a retry.
            if (failed.Count > 0)
                return new Chapter3QaResult(false,
                    "Chapter 3 QA checkpoint clear refused: " + string.Join(", ", failed) + " could not be removed.");
            return new Chapter3QaResult(true, $"Cleared {removed} test checkpoint(s).");
        }

        /// <summary>
        /// QA: forces a pick for today, skipping the stored-day and 06:00 checks in MaybePick, so
        /// it can replace today's target.
        /// </summary>
        public Chapter3QaResult QaPickNow()
        {
            if (_disposed)
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint pick refused: Chapter 3 is not active.");
            if (!IsHost())
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint pick refused: not host.");
            if (_world.TryReadCanonicalTotalMinutes(out var minutes) != Release1SmallCourtesyWorldReadStatus.Ready)
                return new Chapter3QaResult(false, "Chapter 3 QA checkpoint pick refused: the clock could not be read.");
            return PickCore((int)Math.Floor(minutes / OrganizedCrime.Core.Time.GameClock.MinutesPerDay));
        }

        /// <summary>
        /// Never throws: any exception while building the report becomes a single line naming the
        /// exception type.
        /// </summary>
        public IReadOnlyList<string> QaStatus()
        {
            try
            {
                return QaStatusCore();
            }
            catch (Exception ex)
            {
                return new[] { "checkpoint status unavailable: " + ex.GetType().Name + "." };
            }
        }

        /// <summary>
        /// Read-only view of tier, target and tracked checkpoints; when disposed it returns empty
        /// lists and nulls without touching dependencies.
        /// </summary>
        public Chapter3CheckpointSnapshot Snapshot()
        {
            if (_disposed)
                return new Chapter3CheckpointSnapshot(null, false,
                    new Chapter3CheckpointTarget(null, null),
                    Array.Empty<string>(),
                    Array.Empty<Chapter3CheckpointStatusEntry>(),
                    Array.Empty<Chapter3CheckpointStatusEntry>(),
                    null);
            return new Chapter3CheckpointSnapshot(
                _chief.ReadTier(),
                _chief.IsProtected(),
                _runtime.ReadCheckpointTarget(),
                _activeLabels,
                StatusEntries(_managed),
                StatusEntries(_tests),
                _assertedNative);
        }

        /// <summary>
        /// Builds the QA report from Snapshot, adding live behaviour diagnostics per officer and a
        /// leak check on the asserted native.
        /// </summary>
        private IReadOnlyList<string> QaStatusCore()
        {
            if (_disposed)
                return new[] { "checkpoints: the service is disposed." };
            var snapshot = Snapshot();
            var propertyLabel = snapshot.Target.PropertyCode ?? "none";
            // The day suffix appears only when a pick day is stored, e.g. " (day 2)".
            var pickLabel = snapshot.Target.PickDay is { } day ? $" (day {day})" : string.Empty;
            var lines = new List<string>();
            lines.Add($"checkpoints: tier {snapshot.Tier?.ToString() ?? "unknown"}, protected {(snapshot.Protected ? "yes" : "no")}, target {propertyLabel}{pickLabel}.");
            lines.Add("checkpoints: active " + (snapshot.ActiveLabels.Count == 0 ? "none" : string.Join(", ", snapshot.ActiveLabels)) + ".");
            foreach (var entry in snapshot.Managed)
            {
                lines.AddRange(DescribeEntry(entry, false));
                lines.AddRange(DescribeOfficerDiagnostics(entry));
            }
            foreach (var entry in snapshot.Tests)
            {
                lines.AddRange(DescribeEntry(entry, true));
                lines.AddRange(DescribeOfficerDiagnostics(entry));
            }
            lines.Add(snapshot.AssertedNative is null
                ? "checkpoints: no native asserted."
                : "checkpoints: native " + snapshot.AssertedNative + " asserted.");
            // Reading the report has a side effect: a detected leak raises a once-only warning and
            // a clean read clears it.
            if (snapshot.AssertedNative is { } native
                && _roster.TryReadNativeLeak(native, out var leak))
            {
                if (leak)
                {
                    WarnOnce("native-leak-" + native,
                        "Checkpoint native " + native + " lists an OC clone in its AssignedNPCs.");
                    lines.Add("checkpoints: native " + native + " lists an OC clone!");
                }
                else ClearWarn("native-leak-" + native);
            }
            return lines;
        }

        /// <summary>
        /// One summary line per checkpoint followed by one line per held officer; held counts only
        /// slots that have a roster handle.
        /// </summary>
        private static IEnumerable<string> DescribeEntry(Chapter3CheckpointStatusEntry entry, bool test)
        {
            var held = entry.Officers.Count;
            var bound = entry.Officers.Count(officer => officer.BindState == Chapter3BindState.Bound);
            var tag = test ? " (test)" : string.Empty;
            yield return $"checkpoint {entry.Label}{tag}: {(entry.Spawned ? "spawned" : "missing")}, officers {held} held, {bound} bound.";
            foreach (var officer in entry.Officers)
            {
                // Distance uses one decimal in invariant culture, e.g. 2.46 prints as "2.5 m from
                // stand".
                var distance = officer.DistanceM is { } metres
                    ? metres.ToString("F1", CultureInfo.InvariantCulture) + " m from stand"
                    : "distance unknown";
                yield return $"checkpoint {entry.Label} officer {officer.RosterHandle}: {officer.BindState}, active {officer.ActiveBehaviour}, {distance}.";
            }
        }

        /// <summary>
        /// Yields nothing when the checkpoint has no world handle or its spawned native cannot be
        /// read, and skips officers the roster cannot diagnose.
        /// </summary>
        private IEnumerable<string> DescribeOfficerDiagnostics(Chapter3CheckpointStatusEntry entry)
        {
            if (entry.WorldHandle is not { } handle) yield break;
            if (TryReadSpawnedNative(handle, out var native) != Chapter3CheckpointWorldStatus.Ok
                || native is null) yield break;
            foreach (var officer in entry.Officers)
            {
                if (officer.RosterHandle == NoHandle) continue;
                if (!_roster.TryReadBehaviourDiagnostics(officer.RosterHandle, native, out var diagnostics)) continue;
                // Lists enabled behaviours top first as "name pPriority", or "none" when the list
                // is empty.
                var stack = diagnostics.EnabledTopFirst.Count == 0
                    ? "none"
                    : string.Join(", ", diagnostics.EnabledTopFirst.Select(info => $"{info.Name} p{info.Priority}"));
                yield return $"checkpoint {entry.Label} officer {officer.RosterHandle} stack: {stack}; active {diagnostics.ActiveName}.";
                var target = diagnostics.Checkpoint.Kind switch
                {
                    OcCheckpointKind.OwnedBlockade => "OC",
                    OcCheckpointKind.OtherCheckpoint => "native",
                    OcCheckpointKind.None => "none",
                    _ => "unknown",
                };
                yield return $"checkpoint {entry.Label} officer {officer.RosterHandle} checkpoint: enabled {diagnostics.Checkpoint.Enabled}, active {diagnostics.Checkpoint.Active}, assigned {diagnostics.Checkpoint.Assigned}, target {target}.";
            }
        }

        /// <summary>
        /// Entries are sorted ordinally by label so report order is stable between calls.
        /// </summary>
        private static IReadOnlyList<Chapter3CheckpointStatusEntry> StatusEntries(
            Dictionary<string, ManagedCheckpoint> set)
            => set.Values.OrderBy(entry => entry.Label, StringComparer.Ordinal)
                .Select(entry => new Chapter3CheckpointStatusEntry(
                    entry.Label, entry.WorldHandle, true, HeldOfficers(entry)))
                .ToList();

        /// <summary>
        /// Daily pick. It runs when no pick is stored for today and either the game time of day has
        /// reached 06:00 or a load just finished. E.g. at 3180 total minutes, day 2 minute 300 is
        /// below 360 and waits; at 3240 it picks.
        /// </summary>
        private void MaybePick(double? minutes, int? today)
        {
            if (today is null || minutes is null) return;
            // Once today's pick is stored, the post-load flag has served its purpose, whether the
            // pick came from this service or a QA command.
            if (_runtime.ReadCheckpointTarget().PickDay == today)
            {
                _needsPostLoadPick = false;
                return;
            }
            if (!_needsPostLoadPick && minutes.Value - today.Value * 1440.0 < PickHourMinutes)
                return;
            // A failed pick leaves the flag and the stored day unchanged, so the next passed
            // Update tries again.
            var result = PickCore(today.Value);
            if (result.Ok)
            {
                _needsPostLoadPick = false;
                _log(result.Message);
            }
        }

        /// <summary>
        /// Scores non-null owned properties by employee and station counts, asks the planner for a
        /// code, and records it with today's day index.
        /// </summary>
        private Chapter3QaResult PickCore(int today)
        {
            if (_world.TryReadProductionActivity(out var activity) != Release1SmallCourtesyWorldReadStatus.Ready)
            {
                WarnOnce("pick-snapshot", "Checkpoint pick skipped: the production snapshot could not be read.");
                return new Chapter3QaResult(false, "Checkpoint pick skipped: the production snapshot could not be read.");
            }
            string? lastVisited = null;
            // A missing last-visited code is tolerated: the pick still runs with null passed to
            // the planner.
            if (TryReadLastVisited(out var visited) != Chapter3CheckpointWorldStatus.Ok || visited is null)
                WarnOnce("pick-lastvisited", "Checkpoint pick runs without the last-visited property; ties fall back to code order.");
            else lastVisited = visited;
            var propertyCode = Chapter3CheckpointPlanner.PickTarget(
                activity.Properties
                    .Where(property => property is not null)
                    .Select(property => new Chapter3CheckpointScoredProperty(
                        property.PropertyCode, property.Employees.Count, property.Stations.Count))
                    .ToList(),
                lastVisited);
            // A null code is still written, so the day counts as picked and MaybePick does not
            // retry it.
            if (!_runtime.TryWriteCheckpointTarget(
                    new Chapter3CheckpointTarget(propertyCode, today)))
            {
                WarnOnce("pick-write", "Checkpoint pick could not be recorded.");
                return new Chapter3QaResult(false, "Checkpoint pick could not be recorded.");
            }
            ClearWarn("pick-snapshot");
            ClearWarn("pick-write");
            return propertyCode is null
                ? new Chapter3QaResult(true, $"Checkpoint pick day {today}: no owned property.")
                : new Chapter3QaResult(true, $"Checkpoint target picked: {propertyCode} (day {today}).");
        }

        /// <summary>
        /// Works out the desired checkpoint set, asserts its native, applies at most one structural
        /// change per game minute, then drives officers of every managed checkpoint.
        /// </summary>
        private void Reconcile(double? minutes)
        {
            var tier = _chief.ReadTier();
            // With no tier readable the pass changes nothing, not even officer upkeep.
            if (tier is null) return;
            Chapter3CheckpointActiveSet desired;
            // Checkpoints are wanted only at Watched or Critical pressure and while the chief is
            // not protected; every other case yields an empty set.
            if (!_chief.IsProtected() &&
                (tier == LocalPressureTier.Watched || tier == LocalPressureTier.Critical))
            {
                var target = _runtime.ReadCheckpointTarget();
                if (target.PropertyCode is null)
                    desired = new Chapter3CheckpointActiveSet(Array.Empty<string>(), null);
                else
                {
                    // If the target's position cannot be resolved the pass returns before touching
                    // active labels, spawns or officers.
                    if (!TryResolveTargetPosition(target.PropertyCode, out var targetX, out var targetZ)) return;
                    var natives = new List<Chapter3CheckpointNativeSite>();
                    // Native positions are optional: on failure the planner gets an empty list.
                    if (TryReadNativePositions(out var sites) != Chapter3CheckpointWorldStatus.Ok)
                        WarnOnce("reconcile-natives", "Checkpoint reconcile runs without native positions; no native is asserted.");
                    else natives.AddRange(sites.Where(site => site is not null)
                        .Select(site => new Chapter3CheckpointNativeSite(site.Location, site.X, site.Z)));
                    desired = Chapter3CheckpointPlanner.ActiveSet(targetX, targetZ, tier.Value, false,
                        Chapter3CheckpointSpots.Baked, natives);
                }
            }
            else desired = new Chapter3CheckpointActiveSet(Array.Empty<string>(), null);
            _activeLabels = desired.OcLabels;
            AssertNative(desired.NativeLabel);
            // Structural changes are keyed to the whole game minute, e.g. 615.2 and 615.9 share
            // minute 615.
            var currentMinute = minutes is double raw ? Math.Floor(raw) : (double?)null;
            // A null minute never matches, so an unreadable clock allows a change on every pass.
            if (currentMinute is null || _lastStructuralMinute != currentMinute)
            {
                var structural = false;
                // Only the first missing label is tried per pass. A failed spawn still counts as
                // structural, which blocks despawns this pass, but does not advance the minute, so
                // it may be retried next pass.
                foreach (var label in desired.OcLabels)
                {
                    if (_managed.ContainsKey(label)) continue;
                    if (TrySpawnManaged(label)) _lastStructuralMinute = currentMinute;
                    structural = true;
                    break;
                }
                if (!structural)
                {
                    // Despawns run only when nothing is missing, and take the first surplus label
                    // in ordinal order; a failed despawn is retried next pass.
                    foreach (var label in _managed.Keys
                                 .Where(label => !desired.OcLabels.Contains(label, StringComparer.Ordinal))
                                 .OrderBy(label => label, StringComparer.Ordinal)
                                 .ToList())
                    {
                        if (!TryDespawnManaged(label)) break;
                        _lastStructuralMinute = currentMinute;
                        break;
                    }
                }
            }
            // Runs even if no structural change was allowed, so officers of existing checkpoints
            // are maintained every pass.
            foreach (var managed in _managed.Values)
                EnsureOfficers(managed, minutes);
        }

        /// <summary>
        /// Enables the named native checkpoint each pass; a null label only forgets the asserted
        /// name without a call to the world.
        /// </summary>
        private void AssertNative(string? label)
        {
            if (label is null)
            {
                _assertedNative = null;
                return;
            }
            if (TrySetNative(label, true) != Chapter3CheckpointWorldStatus.Ok)
                WarnOnce("native-" + label, "Checkpoint native assert failed for " + label + ".");
            else ClearWarn("native-" + label);
            _assertedNative = label;
        }

        /// <summary>
        /// Managed spawns accept only baked labels; an unknown label fails without any world call.
        /// </summary>
        private bool TrySpawnManaged(string label)
        {
            var spot = Chapter3CheckpointSpots.Baked.FirstOrDefault(
                entry => string.Equals(entry.Label, label, StringComparison.Ordinal));
            if (spot is null) return false;
            return TrySpawnInto(_managed, ManagedOwnerPrefix, label, spot);
        }

        /// <summary>
        /// Spawns through the world and records the result under the label. A failure status or an
        /// empty handle counts as failure and leaves the set unchanged.
        /// </summary>
        private bool TrySpawnInto(Dictionary<string, ManagedCheckpoint> set,
            string ownerPrefix, string label, Chapter3CheckpointSpot spot)
        {
            if (TrySpawn(label, spot, out var handle) != Chapter3CheckpointWorldStatus.Ok || string.IsNullOrEmpty(handle))
            {
                WarnOnce("spawn-" + label, "Checkpoint spawn failed for " + label + ".");
                return false;
            }
            ClearWarn("spawn-" + label);
            // Assignment by indexer replaces any record already stored under this label.
            set[label] = new ManagedCheckpoint
            {
                Label = label,
                WorldHandle = handle,
                Spot = spot,
                OwnerPrefix = ownerPrefix,
                OfficerHandles = new[] { NoHandle, NoHandle },
            };
            return true;
        }

        /// <summary>
        /// Removal for managed checkpoints, used by Reconcile.
        /// </summary>
        private bool TryDespawnManaged(string label) => TryRemoveFrom(_managed, label);

        /// <summary>
        /// A label that is not tracked counts as removed. Officers are released before the world
        /// despawn, so a failed despawn leaves the record with empty slots that the next officer
        /// pass re-requests.
        /// </summary>
        private bool TryRemoveFrom(Dictionary<string, ManagedCheckpoint> set, string label)
        {
            if (!set.TryGetValue(label, out var managed)) return true;
            ReleaseOfficers(managed);
            if (TryDespawn(managed.WorldHandle) != Chapter3CheckpointWorldStatus.Ok)
            {
                WarnOnce("despawn-" + label, "Checkpoint despawn failed for " + label + ".");
                return false;
            }
            ClearWarn("despawn-" + label);
            set.Remove(label);
            return true;
        }

        /// <summary>
        /// Releases every held slot back to the roster and resets that slot's bind state, name,
        /// distance and bind start.
        /// </summary>
        private void ReleaseOfficers(ManagedCheckpoint managed)
        {
            for (var i = 0; i < managed.OfficerHandles.Length; i++)
            {
                if (managed.OfficerHandles[i] != NoHandle) _roster.Release(managed.OfficerHandles[i]);
                managed.OfficerHandles[i] = NoHandle;
                managed.OfficerBindState[i] = Chapter3BindState.Binding;
                managed.OfficerActiveName[i] = "unknown";
                managed.OfficerDistanceM[i] = null;
                managed.BindStartMinutes[i] = null;
            }
        }

        /// <summary>
        /// Brings each officer slot of one checkpoint toward Bound: load stand points, drop slots
        /// the roster no longer owns for this key, request missing officers, bind, then judge the
        /// result from the roster's state and distance readings.
        /// </summary>
        private void EnsureOfficers(ManagedCheckpoint managed, double? minutes)
        {
            if (managed.StandPoints is null)
            {
                // Until stand points are readable and non-empty, the checkpoint has no officers
                // requested at all.
                if (TryReadStandPoints(managed.WorldHandle, out var points) != Chapter3CheckpointWorldStatus.Ok || points.Count == 0)
                {
                    WarnOnce("standpoints-" + managed.Label,
                        "Checkpoint " + managed.Label + ": stand points unreadable; officers wait.");
                    return;
                }
                ClearWarn("standpoints-" + managed.Label);
                managed.StandPoints = points;
            }
            for (var i = 0; i < OfficersPerCheckpoint; i++)
            {
                // Slots reuse stand points cyclically, e.g. with one stand both slots use it, and
                // with three only the first two are used.
                var stand = managed.StandPoints[i % managed.StandPoints.Count];
                // Position comes from the stand point, facing from the checkpoint spot's yaw.
                var wants = new OcOfficerPosition(stand.X, stand.Y, stand.Z, managed.Spot.YawDegrees);
                // The roster may have reclaimed or reassigned the officer; a handle is kept only
                // if the roster snapshot shows it under this slot's owner key, otherwise the slot
                // is reset.
                if (managed.OfficerHandles[i] != NoHandle
                    && !_roster.Snapshot().Any(slot => slot.Handle == managed.OfficerHandles[i]
                                                      && slot.OwnerKey == $"{managed.OwnerPrefix}:{managed.Label}:{i}"))
                {
                    managed.OfficerHandles[i] = NoHandle;
                    managed.OfficerBindState[i] = Chapter3BindState.Binding;
                    managed.BindStartMinutes[i] = null;
                    managed.OfficerActiveName[i] = "unknown";
                    managed.OfficerDistanceM[i] = null;
                }
                if (managed.OfficerHandles[i] == NoHandle)
                {
                    // The owner key names checkpoint and slot, e.g. "checkpoint:north:1" for slot
                    // 1 of a managed checkpoint labelled north.
                    var requestStatus = _roster.TryRequest($"{managed.OwnerPrefix}:{managed.Label}:{i}", wants, out var handle);
                    if (requestStatus != OcOfficerRequestStatus.Accepted)
                    {
                        WarnOnce("officers-" + managed.Label,
                            $"Checkpoint {managed.Label}: officer request refused ({requestStatus}).");
                        // A refusal stops the whole pass for this checkpoint, so later slots wait
                        // until the next pass.
                        return;
                    }
                    ClearWarn("officers-" + managed.Label);
                    managed.OfficerHandles[i] = handle;
                }
                // Bound slots are not re-checked until MarkBindsStale or a lost handle resets
                // them.
                if (managed.OfficerBindState[i] != Chapter3BindState.Bound)
                {
                    if (TryReadSpawnedNative(managed.WorldHandle, out var native) != Chapter3CheckpointWorldStatus.Ok
                        || native is null)
                        WarnOnce("bind-" + managed.Label, "Checkpoint " + managed.Label + ": the spawned checkpoint could not be read for binding.");
                    else
                    {
                        // The bind is re-sent on every pass while the slot is unbound.
                        var bindStatus = _roster.TryBindToCheckpoint(managed.OfficerHandles[i], native, wants);
                        if (bindStatus == OcOfficerBindStatus.Ok)
                        {
                            // Only the first successful bind sets the start time, so the timeout
                            // measures from there instead of moving forward each pass.
                            managed.BindStartMinutes[i] ??= minutes;
                            ClearWarn("bind-" + managed.Label);
                        }
                        else if (bindStatus != OcOfficerBindStatus.SlotNotActive)
                            WarnOnce("bind-" + managed.Label, $"Checkpoint {managed.Label}: officer bind failed ({bindStatus}).");
                        var stateOk = _roster.TryReadBehaviourState(managed.OfficerHandles[i], out var active, out var ours);
                        if (stateOk) managed.OfficerActiveName[i] = active;
                        var boundOk = _roster.TryReadBoundState(managed.OfficerHandles[i], native, out var bound);
                        var ourCheckpoint = boundOk && bound.CheckpointKind == OcCheckpointKind.OwnedBlockade;
                        if (_roster.TryReadClonePosition(managed.OfficerHandles[i], out var clone))
                            managed.OfficerDistanceM[i] = boundOk && bound.StandPoint is { } boundStand
                                ? DistanceM(clone, boundStand)
                                : DistanceM(clone, stand);
                        if (boundOk && bound.CheckpointKind == OcCheckpointKind.OtherCheckpoint)
                            WarnOnce($"native-leak-{managed.Label}-{i}",
                                $"Checkpoint {managed.Label} officer {i} sits on a native checkpoint.");
                        // Warns when the checkpoint behaviour is enabled but a different behaviour
                        // is active whose name does not contain the managed prefix.
                        if (boundOk && bound.CheckpointEnabled && stateOk && !ours && !string.IsNullOrWhiteSpace(active)
                            && !active.Contains(ManagedOwnerPrefix, StringComparison.OrdinalIgnoreCase))
                            WarnOnce($"priority-{managed.Label}-{i}",
                                $"Checkpoint {managed.Label} officer {i}: checkpoint enabled but {active} outranks the checkpoint.");
                        // Bound needs all of: our behaviour active, bound to this service's own
                        // blockade, and a known distance of at most 3 m.
                        if (stateOk && ours && ourCheckpoint
                            && managed.OfficerDistanceM[i] is { } distance && distance <= BindNearMeters)
                        {
                            managed.OfficerBindState[i] = Chapter3BindState.Bound;
                            ClearWarn($"timeout-{managed.Label}-{i}");
                            ClearWarn($"priority-{managed.Label}-{i}");
                            ClearWarn($"native-leak-{managed.Label}-{i}");
                        }
                        else if (managed.BindStartMinutes[i] is { } started && minutes is double now
                                 && now - started >= BindTimeoutGameMinutes)
                        {
                            WarnOnce($"timeout-{managed.Label}-{i}",
                                $"Checkpoint {managed.Label} officer {i}: bind timed out; re-binding.");
                            managed.BindStartMinutes[i] = now;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the stored target's X and Z among owned property positions; on either failure
        /// the outputs stay zero and false is returned.
        /// </summary>
        private bool TryResolveTargetPosition(string code, out float targetX, out float targetZ)
        {
            targetX = 0f;
            targetZ = 0f;
            if (TryReadOwnedPositions(out var positions) != Chapter3CheckpointWorldStatus.Ok)
            {
                WarnOnce("reconcile-positions", "Checkpoint reconcile skipped: owned property positions could not be read.");
                return false;
            }
            var entry = positions.FirstOrDefault(entry => entry is not null
                                                          && string.Equals(entry.PropertyCode, code, StringComparison.Ordinal));
            if (entry is null)
            {
                WarnOnce("target-missing-" + code,
                    "Checkpoint reconcile skipped: the target " + code + " has no world position.");
                return false;
            }
            ClearWarn("reconcile-positions");
            ClearWarn("target-missing-" + code);
            targetX = entry.X;
            targetZ = entry.Z;
            return true;
        }

        /// <summary>
        /// Forgets all tracked checkpoints, warnings and timing state; shared by OnPreLoad and
        /// Dispose.
        /// </summary>
        private void ClearLocal()
        {
            _managed.Clear();
            _tests.Clear();
            _warned.ClearAll();
            _throttle.Clear();
            _activeLabels = Array.Empty<string>();
            _lastStructuralMinute = null;
            _assertedNative = null;
            _needsPostLoadPick = false;
        }

        /// <summary>
        /// Reports only slots that hold a roster handle, in slot order.
        /// </summary>
        private static IReadOnlyList<Chapter3CheckpointOfficerEntry> HeldOfficers(ManagedCheckpoint managed)
        {
            var held = new List<Chapter3CheckpointOfficerEntry>(OfficersPerCheckpoint);
            for (var i = 0; i < OfficersPerCheckpoint; i++)
                if (managed.OfficerHandles[i] != NoHandle)
                    held.Add(new Chapter3CheckpointOfficerEntry(
                        managed.OfficerHandles[i], managed.OfficerBindState[i],
                        managed.OfficerActiveName[i], managed.OfficerDistanceM[i]));
            return held;
        }

        private static double DistanceM(OcOfficerPosition clone, OcOfficerPosition stand)
        {
            var dx = clone.X - stand.X;
            var dy = clone.Y - stand.Y;
            var dz = clone.Z - stand.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Same calculation for the stand point type the world returns.
        /// </summary>
        private static double DistanceM(OcOfficerPosition clone, Chapter3StandPoint stand)
        {
            var dx = clone.X - stand.X;
            var dy = clone.Y - stand.Y;
            var dz = clone.Z - stand.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Deduplicated by cause key: a cause logs again only after ClearWarn removes it.
        /// </summary>
        private void WarnOnce(string cause, string line) => _warned.Report(cause, line);

        private void ClearWarn(string cause) => _warned.Clear(cause);

        /// <summary>
        /// A throwing host check counts as not host, so every host-only path is skipped.
        /// </summary>
        private bool IsHost()
        {
            try { return _checkpoints.IsHost; }
            catch { return false; }
        }

        /// <summary>
        /// The wrappers below turn any exception into Failed and fill outputs with null or empty
        /// values, so callers only need to check the status.
        /// </summary>
        private Chapter3CheckpointWorldStatus TryReadLastVisited(out string? propertyCode)
        {
            try { return _checkpoints.TryReadLastVisitedPropertyCode(out propertyCode); }
            catch { propertyCode = null; return Chapter3CheckpointWorldStatus.Failed; }
        }

        private Chapter3CheckpointWorldStatus TryReadOwnedPositions(out IReadOnlyList<Chapter3OwnedPropertyPosition> positions)
        {
            try { return _checkpoints.TryReadOwnedPropertyPositions(out positions); }
            catch { positions = Array.Empty<Chapter3OwnedPropertyPosition>(); return Chapter3CheckpointWorldStatus.Failed; }
        }

        private Chapter3CheckpointWorldStatus TryReadNativePositions(out IReadOnlyList<Chapter3NativeCheckpointPosition> positions)
        {
            try { return _checkpoints.TryReadNativeCheckpointPositions(out positions); }
            catch { positions = Array.Empty<Chapter3NativeCheckpointPosition>(); return Chapter3CheckpointWorldStatus.Failed; }
        }

        private Chapter3CheckpointWorldStatus TrySpawn(string label, Chapter3CheckpointSpot spot, out string? handle)
        {
            try { return _checkpoints.TrySpawnCheckpoint(label, spot.X, spot.Y, spot.Z, spot.YawDegrees, out handle); }
            catch { handle = null; return Chapter3CheckpointWorldStatus.Failed; }
        }

        private Chapter3CheckpointWorldStatus TryDespawn(string handle)
        {
            try { return _checkpoints.TryDespawnCheckpoint(handle); }
            catch { return Chapter3CheckpointWorldStatus.Failed; }
        }

        private Chapter3CheckpointWorldStatus TryReadStandPoints(string handle, out IReadOnlyList<Chapter3StandPoint> points)
        {
            try { return _checkpoints.TryReadStandPoints(handle, out points); }
            catch { points = Array.Empty<Chapter3StandPoint>(); return Chapter3CheckpointWorldStatus.Failed; }
        }

        private Chapter3CheckpointWorldStatus TryReadSpawnedNative(string handle, out object? native)
        {
            try { return _checkpoints.TryReadSpawnedNative(handle, out native); }
            catch { native = null; return Chapter3CheckpointWorldStatus.Failed; }
        }

        private Chapter3CheckpointWorldStatus TrySetNative(string location, bool enabled)
        {
            try { return _checkpoints.TrySetNativeCheckpoint(location, enabled); }
            catch { return Chapter3CheckpointWorldStatus.Failed; }
        }

        private Chapter3CheckpointWorldStatus TryReadCameraPose(out Chapter3CameraPose pose)
        {
            try { return _checkpoints.TryReadPlayerCameraPose(out pose); }
            catch { pose = new Chapter3CameraPose(0f, 0f, 0f, 0f); return Chapter3CheckpointWorldStatus.Failed; }
        }
    }
}
