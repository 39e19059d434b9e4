/*
 * Reads diagnostic state about officer clones, the game clock, native checkpoints and the local
 * player, for the host only. Most public readers follow one pattern: they reset their out values
 * to defaults first, then return NotHost off the host and InvalidHandle when OcOfficerSpawner
 * cannot resolve the clone. After that they return NotReady or Failed where the world cannot be
 * read, and Ok otherwise. Nested try blocks keep one unreadable native value from discarding the
 * rest of a readback. Dependency polling and ownership checks rely on the shared context's owned
 * pointers, clone roots, clone ids and warn callback, and on two helper objects that are reset
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.Police;
using OrganizedCrime.Core.Time;
using OrganizedCrime.Runtime.Platform;
using S1API.GameTime;

using CheckpointLocation = Il2CppScheduleOne.Law.CheckpointManager.ECheckpointLocation;

namespace OrganizedCrime.Runtime.Police;

/// <summary>
/// Holds no world state of its own beyond the two dependency helpers; everything about which clones
/// exist comes from the context.
/// </summary>
internal sealed class OcOfficerDiagnostics
{
    /// <summary>
    /// Shared with the rest of the officer runtime; supplies IsHost, the owned pointer set, clone
    /// roots, clone ids, the clone map and the warn callback used below.
    /// </summary>
    private readonly OcOfficerWorldContext _context;
    /// <summary>
    /// Decides whether a dependency scan runs; PollDependencies hands it the host flag, the current
    /// millisecond tick count, the scan itself and the warn callback.
    /// </summary>
    private readonly OcOfficerDependencyCheck _dependencies = new();
    /// <summary>
    /// Remembers which clone/problem pairs have been warned, so each is reported once per load, and
    /// produces the status and combat text that ReadDependencies appends.
    /// </summary>
    private readonly OcOfficerDependencyWarnings _dependencyWarnings = new();
    /// <summary>Resets the dependency checks and the once-per-load warnings.</summary>
    internal void ResetDependencyWarnings()
    {
        // The native cleanup warnings are reset here too, so every once-per-load officer warning
        // can fire again after a reset.
        _dependencies.Reset();
        _dependencyWarnings.Reset();
        OcOfficerNativeLifetime.ResetCleanupWarnings();
    }

    /// <summary>
    /// Builds the dependency state of one clone together with its warning and combat status.
    /// </summary>
    internal string ReadDependencies(OcOfficerCloneRef clone)
    {
        // The three parts are joined with "; ", giving text such as "dependencies: not owned;
        // <warning status>; <combat status>".
        return string.Concat(ReadDependencyState(clone), "; ", _dependencyWarnings.Status(clone), "; ", _dependencyWarnings.CombatStatus(clone));
    }

    /// <summary>
    /// The checks stop at the first failure and return a fixed label; only a clone that is owned,
    /// has a live root and resolves to an officer reaches OcOfficerNativeLifetime.
    /// </summary>
    private string ReadDependencyState(OcOfficerCloneRef clone)
    {
        if (!_context.IsHost) return "dependencies: host only";
        // Ownership is decided by the clone's native pointer being in the context's owned set.
        if (!_context._ownPointers.Contains(clone.Pointer)) return "dependencies: not owned";
        // A root that is recorded but already destroyed as a Unity object still reports
        // missing=root.
        if (!_context._ownCloneRoots.TryGetValue(clone.Pointer, out var root) || !UnityLife.IsAlive(root)) return "dependencies: missing=root";
        if (!OcOfficerSpawner.TryGetOfficer(clone, out var officer) || officer is null) return "dependencies: missing=clone";
        // The clones read here have woken long ago, so their combat has started.
        return OcOfficerNativeLifetime.Dependencies(root, officer, awaitingCombatStart: false);
    }

    /// <summary>
    /// Polls the dependency state of every owned clone and warns once per load for each clone and problem.
    /// </summary>
    internal void PollDependencies()
    {
        // The scan returns an empty list because its warnings go out directly through the Observe
        // callback rather than being returned.
        _dependencies.Poll(_context.IsHost, Environment.TickCount64, () =>
        {
            // Iterates a copy of the clone map, so changes made to the map while the scan runs
            // cannot invalidate the enumeration.
            var pairs = _context._ownClones.ToArray();
            for (var i = 0; i < pairs.Length; i++)
            {
                var pair = pairs[i];
                var state = ReadDependencyState(pair.Value);
                // Problems turns the state text into problem names; Observe invokes the callback
                // only for pairs not yet warned, and a clone without a recorded id is printed as
                // "unknown".
                _dependencyWarnings.Observe(pair.Value, OcOfficerDependencyWarnings.Problems(state), problem => _context._warn(
                    $"OC clone dependency failure: clone={_context._ownCloneIds.GetValueOrDefault(pair.Key, "unknown")} pointer={pair.Key} missing={problem}. Warning once per load per clone/problem; use oc_ch3 officers status."));
            }
            return Array.Empty<string>();
        }, _context._warn);
    }

    internal OcOfficerDiagnostics(OcOfficerWorldContext context) => _context = context;

    /// <summary>
    /// A count of -1 means no count was read. Unlike the other readers, an exception here returns
    /// Failed without a warning.
    /// </summary>
    internal OcOfficerWorldStatus TryReadStaleAttachmentCount(OcOfficerCloneRef clone, out int count)
    {
        count = -1;
        try
        {
            if (!_context.IsHost) return OcOfficerWorldStatus.NotHost;
            // Requires both ownership and a live officer, so a destroyed clone that is still
            // listed as owned reports InvalidHandle.
            if (!_context._ownPointers.Contains(clone.Pointer)
                || !OcOfficerSpawner.TryGetOfficer(clone, out var officer)
                || !UnityLife.IsAlive(officer))
                return OcOfficerWorldStatus.InvalidHandle;

            var avatar = officer!.Avatar;
            // An avatar that is not under the officer's transform is treated as not ready, so the
            // count is taken only from an avatar the officer holds.
            if (!UnityLife.IsAlive(avatar) || !avatar!.transform.IsChildOf(officer.transform))
                return OcOfficerWorldStatus.NotReady;

            count = OcOfficerAttachmentCleanup.Count(avatar);
            return OcOfficerWorldStatus.Ok;
        }
        catch
        {
            return OcOfficerWorldStatus.Failed;
        }
    }

    /// <summary>
    /// Combines elapsed days and the minute within the current day into one running minute total
    /// through GameClock.
    /// </summary>
    public OcOfficerWorldStatus TryReadGameMinutes(out double minutes)
    {
        minutes = 0;
        try
        {
            if (!_context.IsHost)
                return OcOfficerWorldStatus.NotHost;

            var elapsedDays = TimeManager.ElapsedDays;
            var minuteOfDay = TimeManager.GetMinutesFrom24HourTime(TimeManager.CurrentTime);
            // The minute of day must lie in the half-open range from zero to
            // GameClock.MinutesPerDay; any value outside it, or negative days, means the clock is
            // not ready yet.
            if (elapsedDays < 0 || minuteOfDay < 0 || minuteOfDay >= GameClock.MinutesPerDay)
                return OcOfficerWorldStatus.NotReady;

            minutes = GameClock.TotalMinutes(elapsedDays, minuteOfDay);
            // A NaN or infinite total is reported as NotReady and not as Ok.
            return double.IsFinite(minutes) ? OcOfficerWorldStatus.Ok : OcOfficerWorldStatus.NotReady;
        }
        catch (Exception exception)
        {
            _context._warn($"OC officer clock read failed ({exception.GetType().Name}).");
            minutes = 0;
            return OcOfficerWorldStatus.Failed;
        }
    }

    public OcOfficerWorldStatus TryReadKnockedOut(OcOfficerCloneRef clone, out bool knockedOut)
    {
        knockedOut = false;
        try
        {
            if (!_context.IsHost)
                return OcOfficerWorldStatus.NotHost;
            if (!OcOfficerSpawner.TryGetOfficer(clone, out var officer) || officer is null)
                return OcOfficerWorldStatus.InvalidHandle;

            NPCHealth? health = officer.Health;
            // A resolved officer with no health component is Failed rather than InvalidHandle,
            // because the handle itself was valid.
            if (health == null)
                return OcOfficerWorldStatus.Failed;
            knockedOut = health.IsKnockedOut;
            return OcOfficerWorldStatus.Ok;
        }
        catch (Exception exception)
        {
            _context._warn($"OC officer knockout read failed ({exception.GetType().Name}).");
            return OcOfficerWorldStatus.Failed;
        }
    }

    public OcOfficerWorldStatus TryReadClonePosition(OcOfficerCloneRef clone, out OcOfficerPosition position)
    {
        position = default;
        try
        {
            if (!_context.IsHost)
                return OcOfficerWorldStatus.NotHost;
            if (!OcOfficerSpawner.TryGetOfficer(clone, out var officer) || officer is null)
                return OcOfficerWorldStatus.InvalidHandle;

            var transform = officer.transform;
            var translation = transform.position;
            // Yaw is the Y Euler angle of the officer's rotation in degrees.
            position = new OcOfficerPosition(
                translation.x,
                translation.y,
                translation.z,
                transform.rotation.eulerAngles.y);
            // A non-finite coordinate or yaw is reported as InvalidHandle.
            return position.IsFinite ? OcOfficerWorldStatus.Ok : OcOfficerWorldStatus.InvalidHandle;
        }
        catch (Exception exception)
        {
            _context._warn($"OC officer position read failed ({exception.GetType().Name}).");
            return OcOfficerWorldStatus.Failed;
        }
    }

    public OcOfficerWorldStatus TryReadBehaviourState(
        OcOfficerCloneRef clone,
        out string activeBehaviour,
        out bool checkpointActive)
    {
        // These defaults are what the caller sees for any value whose read throws or yields
        // nothing; the method still returns Ok in that case.
        activeBehaviour = "unknown";
        checkpointActive = false;
        try
        {
            if (!_context.IsHost)
                return OcOfficerWorldStatus.NotHost;
            if (!OcOfficerSpawner.TryGetOfficer(clone, out var officer) || officer is null)
                return OcOfficerWorldStatus.InvalidHandle;

            // Each value is read independently: a native property getter that
            // throws must not discard the readback of the other.
            try
            {
                var behaviour = officer.Behaviour;
                var active = behaviour != null ? behaviour.activeBehaviour : null;
                // A blank or whitespace behaviour name leaves activeBehaviour as "unknown".
                if (active != null && !string.IsNullOrWhiteSpace(active.Name)) activeBehaviour = active.Name;
            }
            catch { }
            try
            {
                var checkpoint = officer.CheckpointBehaviour;
                if (checkpoint != null) checkpointActive = checkpoint.Active;
            }
            catch { }
            return OcOfficerWorldStatus.Ok;
        }
        catch (Exception exception)
        {
            _context._warn($"OC officer behaviour read failed ({exception.GetType().Name}).");
            activeBehaviour = "unknown";
            checkpointActive = false;
            return OcOfficerWorldStatus.Failed;
        }
    }

    public OcOfficerWorldStatus TryReadBoundState(
        OcOfficerCloneRef clone,
        object ocCheckpoint,
        out OcOfficerBoundState state)
    {
        // Default state: not active, not enabled, kind Unknown, no stand point.
        state = new OcOfficerBoundState(false, false, OcCheckpointKind.Unknown, null);
        try
        {
            if (!_context.IsHost)
                return OcOfficerWorldStatus.NotHost;
            if (!OcOfficerSpawner.TryGetOfficer(clone, out var officer) || officer is null)
                return OcOfficerWorldStatus.InvalidHandle;

            CheckpointBehaviour? checkpoint = officer.CheckpointBehaviour;
            // An officer without a checkpoint behaviour is Failed, unlike the behaviour reader,
            // which reports Ok with defaults.
            if (checkpoint == null)
                return OcOfficerWorldStatus.Failed;

            OcOfficerPosition? checkpointPoint = null;
            // The stand point is optional; when it is absent or unreadable the Active and Enabled
            // flags are still reported.
            try
            {
                var standPoint = checkpoint.standPoint;
                if (standPoint != null)
                {
                    var point = standPoint.position;
                    // The stand point position carries no yaw, so the three-argument constructor
                    // is used.
                    checkpointPoint = new OcOfficerPosition(point.x, point.y, point.z);
                }
            }
            catch
            {
                // Stand point unreadable: the checkpoint point stays unset.
            }

            // These property reads have no guard of their own, so a throw here reaches the outer
            // catch, which warns and returns Failed.
            state = new OcOfficerBoundState(
                checkpoint.Active,
                checkpoint.Enabled,
                ClassifyCheckpoint(checkpoint.Checkpoint, ocCheckpoint),
                checkpointPoint);
            return OcOfficerWorldStatus.Ok;
        }
        catch (Exception exception)
        {
            _context._warn($"OC officer bound read failed ({exception.GetType().Name}).");
            state = new OcOfficerBoundState(false, false, OcCheckpointKind.Unknown, null);
            return OcOfficerWorldStatus.Failed;
        }
    }

    /// <summary>
    /// Lists the behaviours enabled on the officer and its checkpoint binding, reading each one defensively
    /// so that one native method throwing does not stop the rest of the readback.
    /// </summary>
    public OcOfficerWorldStatus TryReadBehaviourDiagnostics(
        OcOfficerCloneRef clone,
        object ocCheckpoint,
        out OcOfficerBehaviourDiagnostics diagnostics)
    {
        // Empty list, "unknown" active behaviour and an unbound checkpoint detail are what the
        // caller gets on any early return.
        diagnostics = new OcOfficerBehaviourDiagnostics(
            Array.Empty<OcOfficerBehaviourInfo>(),
            "unknown",
            new OcOfficerCheckpointDetail(false, false, "unknown", OcCheckpointKind.Unknown));
        try
        {
            if (!_context.IsHost)
                return OcOfficerWorldStatus.NotHost;
            if (!OcOfficerSpawner.TryGetOfficer(clone, out var officer) || officer is null)
                return OcOfficerWorldStatus.InvalidHandle;

            NPCBehaviour? behaviour = officer.Behaviour;
            if (behaviour == null)
                return OcOfficerWorldStatus.Failed;

            var enabled = new List<OcOfficerBehaviourInfo>();
            try
            {
                var list = behaviour.enabledBehaviours;
                if (list != null)
                {
                    for (var i = 0; i < list.Count; i++)
                    {
                        Behaviour? item = null;
                        // An entry whose read throws is skipped, as are null entries, so the
                        // remaining behaviours are still listed.
                        try { item = list[i]; } catch { continue; }
                        if (item == null) continue;
                        enabled.Add(ReadBehaviourInfo(item));
                    }
                }
            }
            catch
            {
                // A throwing enabledBehaviours read leaves an empty list, never an assumed one.
            }

            var active = "unknown";
            try
            {
                var current = behaviour.activeBehaviour;
                if (current != null && !string.IsNullOrWhiteSpace(current.Name)) active = current.Name;
            }
            catch
            {
                // activeBehaviour unreadable: keep "unknown".
            }

            var checkpoint = new OcOfficerCheckpointDetail(false, false, "unknown", OcCheckpointKind.Unknown);
            try
            {
                CheckpointBehaviour? binding = officer.CheckpointBehaviour;
                if (binding != null)
                {
                    // The detail takes Enabled before Active, which is the reverse of the argument
                    // order in OcOfficerBoundState.
                    checkpoint = new OcOfficerCheckpointDetail(
                        binding.Enabled,
                        binding.Active,
                        binding.AssignedCheckpoint.ToString(),
                        ClassifyCheckpoint(binding.Checkpoint, ocCheckpoint));
                }
            }
            catch
            {
                // Binding unreadable: keep the defensive defaults.
            }

            diagnostics = new OcOfficerBehaviourDiagnostics(enabled, active, checkpoint);
            return OcOfficerWorldStatus.Ok;
        }
        catch (Exception exception)
        {
            _context._warn($"OC officer diagnostics read failed ({exception.GetType().Name}).");
            diagnostics = new OcOfficerBehaviourDiagnostics(
                Array.Empty<OcOfficerBehaviourInfo>(),
                "unknown",
                new OcOfficerCheckpointDetail(false, false, "unknown", OcCheckpointKind.Unknown));
            return OcOfficerWorldStatus.Failed;
        }
    }

    /// <summary>
    /// Each field is read under its own guard; a failed read keeps "?", 0 or false for that field
    /// alone, and a blank name also becomes "?".
    /// </summary>
    private static OcOfficerBehaviourInfo ReadBehaviourInfo(Behaviour item)
    {
        var name = "?";
        var priority = 0;
        var enabled = false;
        var active = false;
        try { name = string.IsNullOrWhiteSpace(item.Name) ? "?" : item.Name; } catch { }
        try { priority = item.Priority; } catch { }
        try { enabled = item.Enabled; } catch { }
        try { active = item.Active; } catch { }
        return new OcOfficerBehaviourInfo(name, priority, enabled, active);
    }

    /// <summary>
    /// Gives None when the officer points at no checkpoint and Unknown when the given object is not
    /// a live RoadCheckpoint. Otherwise it gives OwnedBlockade for the same native object and
    /// OtherCheckpoint for any other.
    /// </summary>
    private static OcCheckpointKind ClassifyCheckpoint(RoadCheckpoint? pointed, object ocCheckpoint)
    {
        // Both tests are needed: "is null" catches a null reference, while Unity's overloaded ==
        // also treats a destroyed object as null.
        if (pointed is null || pointed == null)
            return OcCheckpointKind.None;
        if (ocCheckpoint is not RoadCheckpoint owned || owned == null)
            return OcCheckpointKind.Unknown;
        // Native pointers are compared, so two managed wrappers around the same native checkpoint
        // count as the same checkpoint.
        return pointed.Pointer == owned.Pointer ? OcCheckpointKind.OwnedBlockade : OcCheckpointKind.OtherCheckpoint;
    }

    /// <summary>
    /// Counts how many owned clones appear on the roster of one native checkpoint, named by label,
    /// and reports a detail line either way.
    /// </summary>
    public OcOfficerWorldStatus TryReadNativeLeak(
        string nativeLabel,
        out bool leaked,
        out string detail)
    {
        leaked = false;
        detail = string.Empty;
        try
        {
            // An unknown label returns Ok with leaked false, and this happens before the host
            // check, so it also applies off the host.
            if (!TryParseCheckpointLocation(nativeLabel, out var location))
            {
                detail = $"unknown native checkpoint '{nativeLabel}'";
                return OcOfficerWorldStatus.Ok;
            }
            if (!_context.IsHost) { detail = "not host"; return OcOfficerWorldStatus.NotHost; }
            // InstanceExists is tested before Instance is touched, so a missing manager reports
            // NotReady instead of throwing.
            if (!NetworkSingleton<CheckpointManager>.InstanceExists) { detail = "checkpoint manager unavailable"; return OcOfficerWorldStatus.NotReady; }

            var checkpoints = NetworkSingleton<CheckpointManager>.Instance;
            if (checkpoints is null || checkpoints == null) { detail = "checkpoint manager unavailable"; return OcOfficerWorldStatus.NotReady; }

            RoadCheckpoint? checkpoint;
            try { checkpoint = checkpoints.GetCheckpoint(location); }
            catch (Exception exception) { detail = $"native {location} unreadable ({exception.GetType().Name})"; return OcOfficerWorldStatus.Failed; }
            if (checkpoint is null || checkpoint == null) { detail = $"native {location} missing"; return OcOfficerWorldStatus.NotReady; }

            var count = 0;
            try
            {
                var assigned = checkpoint.AssignedNPCs;
                if (assigned != null)
                    for (var i = 0; i < assigned.Count; i++)
                    {
                        NPC? npc;
                        // Roster entries that cannot be read, are null, or have an unreadable
                        // pointer are skipped, and counting continues.
                        try { npc = assigned[i]; } catch { continue; }
                        if (npc is null || npc == null) continue;
                        long pointer;
                        try { pointer = npc.Pointer.ToInt64(); } catch { continue; }
                        // For example, a roster of three NPCs of which two are owned clones gives
                        // count 2, leaked true and "native <location> lists 2 OC clone(s)".
                        if (_context._ownPointers.Contains(pointer)) count++;
                    }
            }
            catch (Exception exception) { detail = $"native {location} roster unreadable ({exception.GetType().Name})"; return OcOfficerWorldStatus.Failed; }

            leaked = count > 0;
            detail = leaked ? $"native {location} lists {count} OC clone(s)" : $"native {location} lists no OC clone";
            return OcOfficerWorldStatus.Ok;
        }
        catch (Exception exception)
        {
            _context._warn($"OC officer native leak read failed ({exception.GetType().Name}).");
            leaked = false;
            detail = $"native leak read failed ({exception.GetType().Name})";
            return OcOfficerWorldStatus.Failed;
        }
    }

    private static bool TryParseCheckpointLocation(string label, out CheckpointLocation location)
    {
        location = default;
        // Blank labels are rejected first, and matching ignores case. IsDefined is needed because
        // Enum.TryParse also accepts numeric text that names no member.
        return !string.IsNullOrWhiteSpace(label)
            && Enum.TryParse(label, ignoreCase: true, out location)
            && Enum.IsDefined(typeof(CheckpointLocation), location);
    }

    public OcOfficerWorldStatus TryReadNativeCounts(out OcOfficerNativeCounts counts)
    {
        // A count of -1 means that count could not be read; the two counts are read independently.
        counts = new OcOfficerNativeCounts(-1, -1);
        try
        {
            if (!_context.IsHost)
                return OcOfficerWorldStatus.NotHost;

            var officers = -1;
            var registry = -1;
            // A null list or a throwing read gives -1 for that count while the other count is
            // still taken.
            try { officers = PoliceOfficer.Officers?.Count ?? -1; } catch { officers = -1; }
            try { registry = NPCManager.NPCRegistry?.Count ?? -1; } catch { registry = -1; }
            counts = new OcOfficerNativeCounts(officers, registry);
            return OcOfficerWorldStatus.Ok;
        }
        catch (Exception exception)
        {
            _context._warn($"OC officer native counts failed ({exception.GetType().Name}).");
            return OcOfficerWorldStatus.Failed;
        }
    }

    public OcOfficerWorldStatus TryReadPlayerPose(out OcOfficerPosition position, out float yawDegrees)
    {
        position = default;
        yawDegrees = 0;
        try
        {
            if (!_context.IsHost)
                return OcOfficerWorldStatus.NotHost;

            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            // No local player yet is reported as NotReady.
            if (player == null)
                return OcOfficerWorldStatus.NotReady;

            var transform = player.transform;
            var translation = transform.position;
            var forward = transform.forward;
            position = new OcOfficerPosition(translation.x, translation.y, translation.z);
            // Yaw is taken from the forward vector in degrees: forward (0,0,1) gives 0, (1,0,0)
            // gives Atan2(1,0)=90, and (0,0,-1) gives 180.
            yawDegrees = (float)(Math.Atan2(forward.x, forward.z) * 180.0 / Math.PI);
            return position.IsFinite && float.IsFinite(yawDegrees)
                ? OcOfficerWorldStatus.Ok
                : OcOfficerWorldStatus.NotReady;
        }
        catch (Exception exception)
        {
            _context._warn($"OC officer player pose failed ({exception.GetType().Name}).");
            return OcOfficerWorldStatus.Failed;
        }
    }

    // Checks the data-level inputs and components the officer setup reads and names each one that is
    // missing or unreadable. The NPC data is read through its backing field rather than the property getter.
    internal static string SnapshotApplyInputs(PoliceOfficer officer)
    {
        // Collects the name of each input that is not present; "missing" and "unreadable" are both
        // recorded.
        var missing = new List<string>();
        try
        {
            NPCData? data;
            // A throwing field read is treated the same as null data, and the data sub-fields are
            // then skipped.
            try { data = officer._NPCData_k__BackingField; } catch { data = null; }
            if (data is null)
            {
                missing.Add("data=NULL");
            }
            else
            {
                // Presence returns "present", "missing" or "unreadable", and any value but
                // "present" adds the name.
                if (Presence(() => data.Appearance) != "present") missing.Add("data.Appearance");
                if (Presence(() => data.Health) != "present") missing.Add("data.Health");
                if (Presence(() => data.Inventory) != "present") missing.Add("data.Inventory");
                if (Presence(() => data.Movement) != "present") missing.Add("data.Movement");
                if (Presence(() => data.Messaging) != "present") missing.Add("data.Messaging");
                if (Presence(() => data.WeatherBehaviour) != "present") missing.Add("data.WeatherBehaviour");
            }

            // A sub-component is probed only when its parent is present, so a missing parent
            // yields one entry and not two.
            if (Presence(() => officer.Avatar) != "present") missing.Add("Avatar");
            else if (Presence(() => officer.Avatar._appearance) != "present") missing.Add("Avatar._appearance");

            if (Presence(() => officer.AggressionController) != "present") missing.Add("AggressionController");
            if (Presence(() => officer.Health) != "present") missing.Add("Health");
            if (Presence(() => officer.Inventory) != "present") missing.Add("Inventory");
            if (Presence(() => officer.Behaviour) != "present") missing.Add("Behaviour");
            else if (Presence(() => officer.Behaviour.CombatBehaviour) != "present") missing.Add("Behaviour.CombatBehaviour");
            if (Presence(() => officer.DialogueHandler) != "present") missing.Add("DialogueHandler");
            if (Presence(() => officer.Movement) != "present") missing.Add("Movement");
            else if (Presence(() => officer.Movement._speedController) != "present") missing.Add("Movement._speedController");
            if (Presence(() => officer.VoiceOverEmitter) != "present") missing.Add("VoiceOverEmitter");
            if (Presence(() => officer.RelationData) != "present") missing.Add("RelationData");
        }
        catch (Exception exception)
        {
            // A throw outside the individual probes is recorded as one entry and keeps any names
            // collected before it.
            missing.Add($"probe threw ({exception.GetType().Name})");
        }
        // For example, a missing avatar and health component give "apply-inputs missing: Avatar,
        // Health".
        return missing.Count == 0
            ? "apply-inputs: all present"
            : "apply-inputs missing: " + string.Join(", ", missing);
    }

    /// <summary>
    /// A read that throws gives "unreadable"; a null value, or a Unity object that compares equal
    /// to null because it was destroyed, gives "missing".
    /// </summary>
    private static string Presence<T>(Func<T> read)
    {
        try
        {
            var value = read();
            return value is not null && (value is not UnityEngine.Object unityObject || unityObject != null) ? "present" : "missing";
        }
        catch
        {
            return "unreadable";
        }
    }

    // Identity is compared by the native object pointer.
    internal static int CountPointer<T>(Il2CppSystem.Collections.Generic.List<T>? list, long pointer)
        where T : NPC
    {
        // A null list counts as zero matches.
        if (list is null) return 0;
        var n = 0;
        for (var i = 0; i < list.Count; i++)
        {
            try
            {
                var item = list[i];
                // Each entry equal to the pointer is counted, so an NPC listed twice counts twice;
                // an unreadable entry adds nothing and the loop goes on.
                if (item != null && item.Pointer.ToInt64() == pointer) n++;
            }
            catch
            {
                // Item readback unavailable; count stays truthful for the readable items.
            }
        }
        return n;
    }

    /// <summary>
    /// True when at least one readable entry has the given native pointer.
    /// </summary>
    private static bool ContainsPointer<T>(Il2CppSystem.Collections.Generic.List<T>? list, long pointer)
        where T : NPC => CountPointer(list, pointer) > 0;
}
