/*
 * Spawns, tracks and removes host-side copies of the game's Docks road checkpoint at arbitrary
 * world spots, and reads the property positions, property codes, native checkpoint positions and
 * camera pose that callers use to choose those spots. TrySpawnCheckpoint finds the Docks source
 * through the game's checkpoint manager and picks a bounded ancestor to copy. It clones that
 * ancestor while inactive, turns it and lowers it onto the ray-cast road height, re-centres it on
 * its barrier halves, then activates it, spawns it through FishNet and enables it. Each clone is
 * stored under a string handle in _spawned; later reads and TryDespawnCheckpoint look it up there,
 * and a read that finds the checkpoint destroyed drops the handle. Every public method catches its
 * exceptions, reports them through the warn callback and returns a status value instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Platform;
using UnityEngine;
using S1Law = S1API.Law;

#pragma warning disable CS8600, CS8603, CS8604, CS8618, CS8625

namespace OrganizedCrime.Runtime;

/// <summary>
/// The Docks checkpoint, cloned at an arbitrary ground spot. Each spawn is a fresh instance of the
/// Docks checkpoint object, never a mutation of it. The clone is set on the measured road height,
/// turned to the requested heading, centred on its barrier halves and spawned on the network.
/// </summary>
public sealed class Il2CppChapter3CheckpointWorld : IChapter3CheckpointWorld
{
    /// <summary>
    /// The four native locations scanned by TryReadNativeCheckpointPositions, in the order their
    /// positions are reported.
    /// </summary>
    private static readonly S1Law.CheckpointLocation[] NativeLocations =
    {
        S1Law.CheckpointLocation.Western, S1Law.CheckpointLocation.Docks,
        S1Law.CheckpointLocation.NorthResidential, S1Law.CheckpointLocation.EastResidential,
    };
    /// <summary>
    /// Warning sink used on every failure path; the constructor replaces a null with a no-op, so it
    /// is never null.
    /// </summary>
    private readonly Action<string> _warn;
    private readonly Action<string> _log;
    /// <summary>
    /// Live clones keyed by the handle string returned from TrySpawnCheckpoint; ordinal comparison
    /// makes handle lookups case-sensitive.
    /// </summary>
    private readonly Dictionary<string, SpawnedCheckpoint> _spawned = new(StringComparer.Ordinal);
    /// <summary>
    /// Count of successful spawns so far. It only ever increments, so handles run
    /// "oc-checkpoint-1", "oc-checkpoint-2", and so on, and are never reused by this instance.
    /// </summary>
    private int _nextHandle;
    /// <summary>
    /// Fallback root-above-road offset used when the measured Docks offset is missing or
    /// implausible.
    /// </summary>
    private const float KnownDocksRoadOffset = -0.03f;
    /// <summary>
    /// Largest absolute measured offset, in metres, accepted as real; anything larger falls back to
    /// KnownDocksRoadOffset.
    /// </summary>
    private const float MaxPlausibleRoadOffset = 0.5f;
    /// <summary>
    /// Cache for the first offset result, including a fallback. Once set, it is reused for every
    /// later spawn on this instance and never re-measured.
    /// </summary>
    private float? _nativeRoadOffset;

    public Il2CppChapter3CheckpointWorld(Action<string> warn = null, Action<string> log = null)
    {
        // A null callback becomes a discard, so callers may omit logging and the body never
        // null-checks.
        _warn = warn ?? (_ => { });
        _log = log ?? (_ => { });
    }

    public bool IsHost => FishNetHostGate.IsHostNowDoubleRead();

    public Chapter3CheckpointWorldStatus TryReadOwnedPropertyPositions(
        out IReadOnlyList<Chapter3OwnedPropertyPosition> positions)
    {
        // The out value is assigned before the try so every return path, including NotHost, yields
        // an empty list rather than null.
        positions = Array.Empty<Chapter3OwnedPropertyPosition>();
        try
        {
            if (!IsHost) return Chapter3CheckpointWorldStatus.NotHost;
            var owned = S1API.Property.PropertyManager.GetOwnedProperties();
            var list = new List<Chapter3OwnedPropertyPosition>();
            if (owned != null)
            {
                foreach (var property in owned)
                {
                    // Properties with no code, or with a non-finite exterior spot, are skipped
                    // silently instead of failing the whole read.
                    if (property == null || string.IsNullOrWhiteSpace(property.PropertyCode)) continue;
                    UnityEngine.Vector3 spawn = property.ExteriorSpawnPosition;
                    if (!IsFinite(spawn)) continue;
                    list.Add(new Chapter3OwnedPropertyPosition(property.PropertyCode,
                        spawn.x, spawn.y, spawn.z));
                }
            }
            // A null or empty owned set still returns Ok with an empty list; only an exception
            // gives Failed.
            positions = list;
            return Chapter3CheckpointWorldStatus.Ok;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint owned-property read failed (" + e.GetType().Name + ").");
            positions = Array.Empty<Chapter3OwnedPropertyPosition>();
            return Chapter3CheckpointWorldStatus.Failed;
        }
    }

    public Chapter3CheckpointWorldStatus TryReadLastVisitedPropertyCode(out string propertyCode)
    {
        propertyCode = null;
        try
        {
            if (!IsHost) return Chapter3CheckpointWorldStatus.NotHost;
            // The code may be null while the status is Ok, when there is no local player or no
            // visited property.
            propertyCode = S1API.Entities.Player.Local?.LastVisitedProperty?.PropertyCode;
            return Chapter3CheckpointWorldStatus.Ok;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint last-visited read failed (" + e.GetType().Name + ").");
            propertyCode = null;
            return Chapter3CheckpointWorldStatus.Failed;
        }
    }

    public Chapter3CheckpointWorldStatus TryReadNativeCheckpointPositions(
        out IReadOnlyList<Chapter3NativeCheckpointPosition> positions)
    {
        positions = Array.Empty<Chapter3NativeCheckpointPosition>();
        try
        {
            if (!IsHost) return Chapter3CheckpointWorldStatus.NotHost;
            var found = new List<Chapter3NativeCheckpointPosition>();
            // Each location is read in its own try, so one missing checkpoint does not hide the
            // others.
            foreach (var location in NativeLocations)
            {
                S1Law.CheckpointInfo info;
                try { info = S1Law.CheckpointManager.GetCheckpointInfo(location); }
                catch { continue; }
                if (info == null || !IsFinite(info.Position)) continue;
                var p = info.Position;
                found.Add(new Chapter3NativeCheckpointPosition(info.Location.ToString(), p.x, p.y, p.z));
            }
            // Zero readable locations means the manager is not populated yet, reported as NotReady
            // rather than Failed.
            if (found.Count == 0) return Chapter3CheckpointWorldStatus.NotReady;
            positions = found;
            return Chapter3CheckpointWorldStatus.Ok;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint native-position read failed (" + e.GetType().Name + ").");
            positions = Array.Empty<Chapter3NativeCheckpointPosition>();
            return Chapter3CheckpointWorldStatus.Failed;
        }
    }

    /// <summary>
    /// On Ok the handle names the new clone; on any other status it is null and no clone remains,
    /// because every failure path destroys the partial clone.
    /// </summary>
    public Chapter3CheckpointWorldStatus TrySpawnCheckpoint(
        string label, float x, float y, float z, float yawDegrees, out string handle)
    {
        handle = null;
        GameObject clone = null;
        try
        {
            if (!IsHost) return Chapter3CheckpointWorldStatus.NotHost;
            // A blank label is rejected before any world work, since the label goes into the
            // object name and log lines.
            if (string.IsNullOrWhiteSpace(label)) return Chapter3CheckpointWorldStatus.Failed;
            // NotReady here means the game's checkpoint manager or its Docks checkpoint is not
            // available yet.
            if (!TryGetDocksSource(out RoadCheckpoint source)) return Chapter3CheckpointWorldStatus.NotReady;
            var copyRoot = FindCopyRoot(source);
            if (copyRoot == null)
            {
                _warn("OC checkpoint spawn failed for " + label +
                      ": no bounded copy root holds the Docks checkpoint and its equipment.");
                return Chapter3CheckpointWorldStatus.Failed;
            }

            var spot = new UnityEngine.Vector3(x, y, z);
            // Example: a requested y of 12.0 with a road hit at 11.6 places on 11.6; with no hit,
            // 12.0 is kept and a warning is logged.
            var groundY = y;
            // When a road hit exists under the spot it replaces the given `y`.
            if (TryGroundHeight(spot, out float rayHeight))
            {
                groundY = rayHeight;
            }
            else
            {
                _warn($"OC checkpoint {label}: no road hit under the spot; keeping height {y}.");
            }

            // Instantiate under an inactive staging parent so the clone stays inactive until it is placed.
            var staging = new GameObject("OC_CheckpointStaging");
            // The staging parent is inactive, so the clone's components are not activated during
            // Instantiate.
            staging.SetActive(false);
            try
            {
                clone = UnityEngine.Object.Instantiate(copyRoot, staging.transform, false);
                clone.SetActive(false);
                // The clone is marked inactive on itself before it is unparented, so it stays
                // inactive after leaving staging. Unparenting before the staging object is
                // destroyed keeps the clone from being destroyed along with it; worldPositionStays
                // keeps its copied world pose.
                clone.transform.SetParent(null, true);
            }
            finally { UnityEngine.Object.Destroy(staging); }
            // The suffix is the handle number this spawn will receive if it succeeds, so the
            // object name and handle match.
            clone.name = $"OC_Checkpoint_{label}_{_nextHandle + 1}";

            // The search includes inactive children, which is required because the clone is still
            // inactive here.
            var checkpoint = clone.GetComponentInChildren<RoadCheckpoint>(true);
            if (checkpoint == null)
            {
                DestroyQuiet(clone);
                clone = null;
                return Chapter3CheckpointWorldStatus.Failed;
            }

            // The clone keeps its own orientation relative to the checkpoint and is turned so the
            // checkpoint faces the requested yaw.
            var correction = UnityEngine.Quaternion.Euler(0f, yawDegrees, 0f) *
                             UnityEngine.Quaternion.Inverse(checkpoint.transform.rotation);
            // The world rotation of the checkpoint becomes correction × its old rotation, which is
            // exactly the yaw-only rotation, so any tilt is removed. Example: a checkpoint facing
            // 30° with a requested yaw of 90° turns the whole root by 60° about Y.
            clone.transform.rotation = correction * clone.transform.rotation;

            // Vertical placement: the native Docks road offset first, then the lowest renderer or
            // collider bound set on the ground, else the checkpoint root on the ground.
            if (TryNativeRoadOffset(source, copyRoot, out float roadOffset))
            {
                // TryNativeRoadOffset returns false only when its measurement throws, so this
                // branch is the normal path. The root moves by the delta that puts the checkpoint
                // at (x, groundY + offset, z); for example, ground 10.00 with offset -0.03 puts it
                // at 9.97.
                clone.transform.position +=
                    new UnityEngine.Vector3(x, groundY + roadOffset, z) - checkpoint.transform.position;
            }
            else if (TryLowestChildHeight(clone, out float lowest))
            {
                // Fallback: the root moves vertically so the lowest bound meets the ground. For
                // example, lowest 11.2 and ground 10.0 lower the root by 1.2. After that, only x
                // and z are shifted so the vertical result stays.
                var position = clone.transform.position;
                clone.transform.position = new UnityEngine.Vector3(position.x, position.y + (groundY - lowest), position.z);
                clone.transform.position += new UnityEngine.Vector3(
                    x - checkpoint.transform.position.x, 0f, z - checkpoint.transform.position.z);
            }
            else
            {
                // Last resort: the checkpoint root itself is placed on the ground height.
                var delta = new UnityEngine.Vector3(x, groundY, z) - checkpoint.transform.position;
                clone.transform.position += delta;
            }

            // Assigned NPCs belong to the source's barriers, not this one.
            checkpoint.AssignedNPCs = new Il2CppSystem.Collections.Generic.List<NPC>();
            // Placement only moves the root, so this containment check can run afterwards. It
            // rejects a clone whose required parts are null or lie outside the copied hierarchy.
            if (!CloneReferencesLocal(clone, checkpoint))
            {
                _warn("OC checkpoint spawn failed for " + label + ": essential references point outside the clone.");
                DestroyQuiet(clone);
                clone = null;
                return Chapter3CheckpointWorldStatus.Failed;
            }
            // The barrier correction runs after the vertical placement and only changes x and z,
            // so the height chosen above stays in force.
            ApplyBarrierCorrection(label, clone, checkpoint, x, z);
            // Activated last, once fully placed.
            clone.SetActive(true);

            // A missing NetworkObject is allowed: the clone then exists only locally and the spawn
            // still returns Ok.
            var network = clone.GetComponentInChildren<NetworkObject>(true);
            var fresh = false;
            if (network != null)
            {
                try
                {
                    // Clears the SceneId copied from the scene-placed source before the clone is
                    // spawned as a runtime object.
                    if (network.SceneId != 0UL) network.SceneId = 0UL;
                    InstanceFinder.ServerManager.Spawn(network, null, default(UnityEngine.SceneManagement.Scene));
                    // Reads the real spawn state, so fresh is false if Spawn returned without
                    // spawning as well as when it threw.
                    fresh = network.IsSpawned;
                }
                catch (Exception e)
                {
                    _warn($"OC checkpoint {label}: FishNet spawn failed ({e.GetType().Name}); plain instantiate.");
                }
            }

            // Enabled after the network spawn.
            EnableClone(checkpoint);

            // The return of the next call is ignored. When no bounds are found, roadY stays
            // positive infinity and the log line shows that value.
            var rootY = clone.transform.position.y;
            TryLowestChildHeight(clone, out float roadY);
            var placement = $"OC checkpoint {label} placed: root {rootY:F2}, road {roadY:F2}, network spawned {fresh}.";
            if (fresh) OrganizedCrimeLog.Diagnostic(placement, _log); else _log(placement);
            // The counter advances only on success, so failed attempts consume no handle numbers.
            _nextHandle++;
            handle = "oc-checkpoint-" + _nextHandle;
            _spawned[handle] = new SpawnedCheckpoint(label, clone, checkpoint, network);
            // Clearing the local means the outer catch can no longer destroy a clone that is now
            // owned by _spawned.
            clone = null;
            return Chapter3CheckpointWorldStatus.Ok;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint spawn failed for " + label + " (" + e.GetType().Name + ").");
            if (clone != null) DestroyQuiet(clone);
            handle = null;
            return Chapter3CheckpointWorldStatus.Failed;
        }
    }

    /// <summary>
    /// A null handle makes the dictionary lookup throw, which the outer catch turns into Failed.
    /// </summary>
    public Chapter3CheckpointWorldStatus TryDespawnCheckpoint(string handle)
    {
        try
        {
            if (!IsHost) return Chapter3CheckpointWorldStatus.NotHost;
            if (!_spawned.TryGetValue(handle, out SpawnedCheckpoint spawned))
                return Chapter3CheckpointWorldStatus.InvalidHandle;
            // The entry is removed before any teardown, so a handle whose teardown throws cannot
            // be despawned twice.
            _spawned.Remove(handle);
            // Disable, network despawn and Destroy each have their own try, so one throwing does
            // not skip the later steps. The result is Ok even if some of them threw.
            try
            {
                if (spawned.Checkpoint != null) spawned.Checkpoint.Disable();
            }
            catch (Exception e)
            {
                _warn($"OC checkpoint {spawned.Label}: disable threw ({e.GetType().Name}).");
            }
            var despawned = false;
            try
            {
                // Despawn is attempted only for a clone that actually spawned on the network; a
                // plain instance is handled by the Destroy below alone.
                if (spawned.Network != null && spawned.Network.IsSpawned &&
                    InstanceFinder.ServerManager != null)
                {
                    InstanceFinder.ServerManager.Despawn(spawned.Network,
                        new Il2CppSystem.Nullable<DespawnType>(DespawnType.Destroy));
                    despawned = true;
                }
            }
            catch (Exception e)
            {
                _warn($"OC checkpoint {spawned.Label}: despawn threw ({e.GetType().Name}).");
            }
            try
            {
                if (spawned.Root != null) UnityEngine.Object.Destroy(spawned.Root);
            }
            catch (Exception e)
            {
                _warn($"OC checkpoint {spawned.Label}: destroy threw ({e.GetType().Name}).");
            }
            // This log runs regardless of which teardown steps succeeded; despawned only reports
            // whether the network despawn call returned.
            OrganizedCrimeLog.Diagnostic($"OC checkpoint {spawned.Label} removed (network despawned {despawned}).", _log);
            return Chapter3CheckpointWorldStatus.Ok;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint despawn failed (" + e.GetType().Name + ").");
            return Chapter3CheckpointWorldStatus.Failed;
        }
    }

    public Chapter3CheckpointWorldStatus TryReadSpawnedNative(string handle, out object nativeCheckpoint)
    {
        nativeCheckpoint = null;
        try
        {
            if (!_spawned.TryGetValue(handle, out SpawnedCheckpoint spawned))
                return Chapter3CheckpointWorldStatus.InvalidHandle;
            // Unity's overloaded null check is also true for a destroyed object, so a checkpoint
            // destroyed elsewhere invalidates its handle here and the stale entry is dropped.
            if (spawned.Checkpoint == null)
            {
                _spawned.Remove(handle);
                return Chapter3CheckpointWorldStatus.InvalidHandle;
            }
            nativeCheckpoint = spawned.Checkpoint;
            return Chapter3CheckpointWorldStatus.Ok;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint native read failed (" + e.GetType().Name + ").");
            nativeCheckpoint = null;
            return Chapter3CheckpointWorldStatus.Failed;
        }
    }

    public Chapter3CheckpointWorldStatus TryReadStandPoints(
        string handle, out IReadOnlyList<Chapter3StandPoint> points)
    {
        points = Array.Empty<Chapter3StandPoint>();
        try
        {
            if (!IsHost) return Chapter3CheckpointWorldStatus.NotHost;
            if (!_spawned.TryGetValue(handle, out SpawnedCheckpoint spawned))
                return Chapter3CheckpointWorldStatus.InvalidHandle;
            if (spawned.Checkpoint == null)
            {
                _spawned.Remove(handle);
                return Chapter3CheckpointWorldStatus.InvalidHandle;
            }
            var stands = spawned.Checkpoint.StandPoints;
            // A checkpoint with no stand points is a failure, not an empty success.
            if (stands == null || stands.Length == 0) return Chapter3CheckpointWorldStatus.Failed;
            var found = new List<Chapter3StandPoint>();
            for (var i = 0; i < stands.Length; i++)
            {
                var t = stands[i];
                if (t == null) continue;
                var pos = t.position;
                if (!IsFinite(pos)) continue;
                // Each finite stand point is snapped to the road hit beneath it when one exists.
                // Otherwise its transform height is kept, so one result can mix snapped and
                // unsnapped heights.
                if (TryGroundHeight(pos, out float floorY)) pos.y = floorY; // officers walk the road
                found.Add(new Chapter3StandPoint(pos.x, pos.y, pos.z));
            }
            // Failed when every stand point was null or non-finite.
            if (found.Count == 0) return Chapter3CheckpointWorldStatus.Failed;
            points = found;
            return Chapter3CheckpointWorldStatus.Ok;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint stand read failed (" + e.GetType().Name + ").");
            points = Array.Empty<Chapter3StandPoint>();
            return Chapter3CheckpointWorldStatus.Failed;
        }
    }

    /// <summary>
    /// A location string that does not name a checkpoint location returns InvalidHandle rather than
    /// Failed.
    /// </summary>
    public Chapter3CheckpointWorldStatus TrySetNativeCheckpoint(string location, bool enabled)
    {
        try
        {
            if (!IsHost) return Chapter3CheckpointWorldStatus.NotHost;
            if (!TryParseLocation(location, out S1Law.CheckpointLocation parsed))
                return Chapter3CheckpointWorldStatus.InvalidHandle;
            // A location already in the requested state is left untouched.
            if (S1Law.CheckpointManager.IsCheckpointEnabled(parsed) != enabled)
            {
                S1Law.CheckpointManager.SetCheckpointEnabled(parsed, enabled, 2);
            }
            // The state is read back after the call, so Ok means the manager reports the requested
            // state, not merely that the call returned.
            return S1Law.CheckpointManager.IsCheckpointEnabled(parsed) == enabled
                ? Chapter3CheckpointWorldStatus.Ok : Chapter3CheckpointWorldStatus.Failed;
        }
        catch (Exception e)
        {
            _warn($"OC checkpoint native set failed for {location} ({e.GetType().Name}).");
            return Chapter3CheckpointWorldStatus.Failed;
        }
    }

    /// <summary>
    /// The zero pose is assigned first so every non-Ok status also returns a defined value.
    /// </summary>
    public Chapter3CheckpointWorldStatus TryReadPlayerCameraPose(out Chapter3CameraPose pose)
    {
        pose = new Chapter3CameraPose(0f, 0f, 0f, 0f);
        try
        {
            if (!IsHost) return Chapter3CheckpointWorldStatus.NotHost;
            if (!PlayerSingleton<PlayerCamera>.InstanceExists) return Chapter3CheckpointWorldStatus.NotReady;
            var camera = PlayerSingleton<PlayerCamera>.Instance;
            if (camera == null || camera.transform == null) return Chapter3CheckpointWorldStatus.NotReady;
            var pos = camera.transform.position;
            var forward = camera.transform.forward;
            // Heading in degrees clockwise from +Z about Y, in the range -180 to 180. Forward
            // (0,0,1) gives 0, (1,0,0) gives 90, and (0,0,-1) gives 180. This matches the yaw that
            // TrySpawnCheckpoint applies with Quaternion.Euler.
            var heading = (float)(Math.Atan2(forward.x, forward.z) * 180.0 / Math.PI);
            // Checked after the atan2 so that a non-finite camera transform reports NotReady
            // instead of a bad pose.
            if (!IsFinite(pos) || !float.IsFinite(heading)) return Chapter3CheckpointWorldStatus.NotReady;
            pose = new Chapter3CameraPose(pos.x, pos.y, pos.z, heading);
            return Chapter3CheckpointWorldStatus.Ok;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint camera read failed (" + e.GetType().Name + ").");
            pose = new Chapter3CameraPose(0f, 0f, 0f, 0f);
            return Chapter3CheckpointWorldStatus.Failed;
        }
    }

    private static bool TryParseLocation(string location, out S1Law.CheckpointLocation parsed)
    {
        parsed = default;
        // Parsing ignores case. Enum.TryParse also accepts numeric strings, so IsDefined rejects
        // numbers that match no named location.
        return !string.IsNullOrWhiteSpace(location) &&
               Enum.TryParse(location, true, out parsed) &&
               Enum.IsDefined(typeof(S1Law.CheckpointLocation), parsed);
    }

    /// <summary>
    /// Reads the live Docks checkpoint from the game's manager singleton. A missing singleton or
    /// checkpoint returns false without a warning; only an exception is reported.
    /// </summary>
    private bool TryGetDocksSource(out RoadCheckpoint source)
    {
        source = null;
        try
        {
            if (!NetworkSingleton<Il2CppScheduleOne.Law.CheckpointManager>.InstanceExists) return false;
            var manager = NetworkSingleton<Il2CppScheduleOne.Law.CheckpointManager>.Instance;
            if (manager == null) return false;
            // The source is only read and copied by the spawn path, never moved or modified.
            source = manager.GetCheckpoint(Il2CppScheduleOne.Law.CheckpointManager.ECheckpointLocation.Docks);
            return source != null;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint Docks lookup failed (" + e.GetType().Name + ").");
            return false;
        }
    }

    /// <summary>
    /// Walks up from the checkpoint (at most six levels) to the nearest ancestor holding exactly this
    /// one checkpoint, no more than 300 transforms, and all its referenced parts.
    /// </summary>
    private GameObject FindCopyRoot(RoadCheckpoint checkpoint)
    {
        // Depth 0 is the checkpoint's own object, so a self-contained checkpoint is copied on its
        // own.
        Transform candidate = checkpoint.transform;
        for (var depth = 0; candidate != null && depth < 6; depth++, candidate = candidate.parent)
        {
            var checkpoints = candidate.GetComponentsInChildren<RoadCheckpoint>(true);
            var everything = candidate.GetComponentsInChildren<Transform>(true);
            // Candidates that contain more than one checkpoint are skipped because copying them
            // would duplicate a second checkpoint. Candidates over 300 transforms are also
            // skipped. Either way the walk moves one level up.
            if (checkpoints.Length != 1 || everything.Length > 300) continue;
            // A null required part fails All, so a source with a null stopper or detector yields
            // no copy root and the spawn fails.
            if (CheckpointParts(checkpoint).All(part =>
                    part.Item2 != null && part.Item2.transform.IsChildOf(candidate)))
            {
                return candidate.gameObject;
            }
        }
        return null;
    }

    /// <summary>
    /// Run on the clone so its references are checked against the clone's own hierarchy; any null
    /// or outside part gives false.
    /// </summary>
    private static bool CloneReferencesLocal(GameObject root, RoadCheckpoint checkpoint)
    {
        return CheckpointParts(checkpoint).All(part =>
            part.Item2 != null && part.Item2.transform.IsChildOf(root.transform));
    }

    /// <summary>
    /// Builds the labelled list used by both containment checks. The first seven entries are always
    /// present even when null, while the obstacles and immediate detector are added only when set.
    /// Every stand point and cone entry is added, null entries included.
    /// </summary>
    private static List<(string, Component)> CheckpointParts(RoadCheckpoint checkpoint)
    {
        var parts = new List<(string, Component)>
        {
            ("container", checkpoint.container != null ? (Component)checkpoint.container.transform : null),
            ("stopper1", checkpoint.Stopper1),
            ("stopper2", checkpoint.Stopper2),
            ("search1", checkpoint.SearchArea1),
            ("search2", checkpoint.SearchArea2),
            ("npcDetector1", checkpoint.NPCVehicleDetectionArea1),
            ("npcDetector2", checkpoint.NPCVehicleDetectionArea2),
        };
        if (checkpoint.VehicleObstacle1 != null) parts.Add(("vehicleObstacle1", checkpoint.VehicleObstacle1));
        if (checkpoint.VehicleObstacle2 != null) parts.Add(("vehicleObstacle2", checkpoint.VehicleObstacle2));
        if (checkpoint.ImmediateVehicleDetector != null)
            parts.Add(("immediateDetector", checkpoint.ImmediateVehicleDetector));
        if (checkpoint.StandPoints != null)
            for (var i = 0; i < checkpoint.StandPoints.Length; i++)
                parts.Add(($"standPoint{i}", checkpoint.StandPoints[i]));
        if (checkpoint.TrafficCones != null)
            for (var i = 0; i < checkpoint.TrafficCones.Length; i++)
                parts.Add(($"cone{i}", checkpoint.TrafficCones[i]));
        return parts;
    }

    /// <summary>
    /// The road height at the spot: the nearest upward-facing, non-trigger hit of a ray cast from
    /// 3 m above the spot down 30 m, ignoring the local player.
    /// </summary>
    private bool TryGroundHeight(UnityEngine.Vector3 spot, out float groundY)
    {
        // The spot's own height is the result whenever nothing qualifies.
        groundY = spot.y;
        try
        {
            Transform playerTransform;
            try { playerTransform = Player.Local?.transform; }
            catch { playerTransform = null; }
            // The ray starts 3 m above the spot and reaches 27 m below it. For example, a spot at
            // y 10 searches from 13 down to -17, so a surface up to 3 m above the spot can still
            // be chosen.
            var hits = UnityEngine.Physics.RaycastAll(new UnityEngine.Vector3(spot.x, spot.y + 3f, spot.z), UnityEngine.Vector3.down, 30f);
            float best = float.PositiveInfinity;
            var found = false;
            foreach (var hit in hits)
            {
                // Triggers are volumes, not ground, so they never count as the road.
                if (hit.collider == null || hit.collider.isTrigger) continue;
                // Skips the local player's own colliders so a player standing on the spot does not
                // become the ground.
                if (playerTransform != null && hit.collider.transform.IsChildOf(playerTransform)) continue;
                // A dot product under 0.5 means the surface is tilted more than 60° from flat,
                // such as a wall or a steep face.
                if (UnityEngine.Vector3.Dot(hit.normal, UnityEngine.Vector3.up) < 0.5f) continue;
                // The smallest distance is the highest qualifying surface under the ray origin.
                if (hit.distance >= best) continue;
                best = hit.distance;
                groundY = hit.point.y;
                found = true;
            }
            return found;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint ground raycast failed (" + e.GetType().Name + ").");
            groundY = spot.y;
            return false;
        }
    }

    /// <summary>
    /// Height of the Docks checkpoint root above its own road, measured once and then reused.
    /// A value outside the plausible bound falls back to the known Docks offset.
    /// </summary>
    private bool TryNativeRoadOffset(RoadCheckpoint source, GameObject copyRoot, out float offset)
    {
        // The cached value is returned whenever set, so the raycast below runs at most once per
        // instance unless it throws.
        offset = 0f;
        if (_nativeRoadOffset is float measured)
        {
            offset = measured;
            return true;
        }
        try
        {
            var checkpointPos = source.transform.position;
            // Ray from 3 m above the Docks checkpoint root down 30 m, the same span used for a new
            // spot.
            var hits =
                UnityEngine.Physics.RaycastAll(checkpointPos + UnityEngine.Vector3.up * 3.0f,
                    UnityEngine.Vector3.down, 30.0f);
            var best = float.PositiveInfinity;
            var roadY = 0f;
            foreach (var hit in hits)
            {
                if (hit.collider == null || hit.collider.isTrigger) continue;
                // The source's own hierarchy is excluded so its barriers and cones are not
                // mistaken for the road.
                if (hit.collider.transform.IsChildOf(copyRoot.transform)) continue;
                if (UnityEngine.Vector3.Dot(hit.normal, UnityEngine.Vector3.up) < 0.5f) continue;
                if (hit.distance >= best) continue;
                best = hit.distance;
                roadY = hit.point.y;
            }
            // No hit gives NaN, which the next check turns into the known fallback. Example: root
            // at 5.12 over road at 5.15 gives -0.03.
            var delta = float.IsPositiveInfinity(best) ? float.NaN : checkpointPos.y - roadY;
            // Example: a measured 0.80 m exceeds 0.5 and is replaced by -0.03.
            if (!float.IsFinite(delta) || Math.Abs(delta) > MaxPlausibleRoadOffset)
            {
                _warn(
                    $"OC checkpoint native Docks road offset {delta:F2} m is implausible; using the known {KnownDocksRoadOffset:F2} m.");
                // The fallback is cached too, so later spawns do not retry the measurement.
                _nativeRoadOffset = KnownDocksRoadOffset;
                offset = KnownDocksRoadOffset;
                return true;
            }
            _nativeRoadOffset = delta;
            OrganizedCrimeLog.Diagnostic(
                $"OC checkpoint native Docks road offset measured: {delta:F2} m.", _log);
            offset = delta;
            return true;
        }
        catch (Exception e)
        {
            _warn("OC checkpoint native road offset failed (" + e.GetType().Name + ").");
            return false;
        }
    }

    /// <summary>
    /// Reads the clone's two barrier halves and moves the whole clone root horizontally so their
    /// midpoint sits on the target spot; the vertical is kept. Unreadable halves leave the
    /// transform alignment in force.
    /// </summary>
    private void ApplyBarrierCorrection(string label, GameObject cloneObject,
        RoadCheckpoint checkpoint, float spotX, float spotZ)
    {
        try
        {
            // When no pair of halves can be read, the clone keeps the placement from the transform
            // steps above.
            if (!TryReadBarrierHalves(cloneObject, checkpoint, out var first, out var second, out var source))
            {
                _warn("OC checkpoint " + label + ": barrier halves unreadable; keeping transform alignment.");
                return;
            }
            var rootBefore = cloneObject.transform.position;
            // The model computes corrected root x and z from the target spot, the current root and
            // the two barrier half positions.
            var correction = OrganizedCrime.Model.Chapter3CheckpointPlacement.CorrectBarrierMidpoint(
                spotX, spotZ, rootBefore.x, rootBefore.z, first.x, first.z, second.x, second.z);
            // Only x and z change; the vertical from the road placement is preserved.
            cloneObject.transform.position =
                new UnityEngine.Vector3(correction.CorrectedX, rootBefore.y, correction.CorrectedZ);
            OrganizedCrimeLog.Diagnostic(
                $"OC checkpoint {label}: barrier midpoint aligned via {source}; lateral correction {correction.LateralMetres:F2} m.",
                _log);
        }
        catch (Exception e)
        {
            _warn($"OC checkpoint {label}: barrier correction failed ({e.GetType().Name}); keeping transform alignment.");
        }
    }

    /// <summary>
    /// The two barrier halves, preferred in this order: the stopper blockers, the stopper posts,
    /// the vehicle obstacles, then the clone's renderer bounds centre. Only positions inside the
    /// clone qualify.
    /// </summary>
    private static bool TryReadBarrierHalves(GameObject cloneObject,
        RoadCheckpoint checkpoint,
        out UnityEngine.Vector3 first, out UnityEngine.Vector3 second, out string source)
    {
        // Defaults are assigned first so every false return leaves zero vectors and an empty
        // source.
        first = default;
        second = default;
        source = string.Empty;
        try
        {
            var stopper1 = checkpoint.Stopper1;
            var stopper2 = checkpoint.Stopper2;
            // Both halves of a pair must qualify; if only one does, the next pair in the order is
            // tried.
            if (TryTransformPosition(stopper1?.blocker, cloneObject, out var blocker1)
                && TryTransformPosition(stopper2?.blocker, cloneObject, out var blocker2))
            {
                first = blocker1;
                second = blocker2;
                source = "stopper blockers";
                return true;
            }
            // The posts are the stopper components' own transforms, used when either blocker is
            // missing or outside the clone.
            if (TryTransformPosition(stopper1, cloneObject, out var post1)
                && TryTransformPosition(stopper2, cloneObject, out var post2))
            {
                first = post1;
                second = post2;
                source = "stopper posts";
                return true;
            }
            var obstacle1 = checkpoint.VehicleObstacle1;
            var obstacle2 = checkpoint.VehicleObstacle2;
            if (TryTransformPosition(obstacle1, cloneObject, out var obs1)
                && TryTransformPosition(obstacle2, cloneObject, out var obs2))
            {
                first = obs1;
                second = obs2;
                source = "vehicle obstacles";
                return true;
            }
            // The fallback gives the same centre for both halves, so their midpoint is the clone's
            // overall visual centre.
            if (TryRendererBoundsCentre(cloneObject, out var centre))
            {
                first = centre;
                second = centre;
                source = "renderer bounds";
                return true;
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    /// <summary>
    /// Position of a checkpoint part when it is present and lies inside the clone; a part outside
    /// the clone, or one whose access throws, reads as false.
    /// </summary>
    private static bool TryTransformPosition(UnityEngine.Component part, GameObject cloneObject,
        out UnityEngine.Vector3 position) =>
        TryPlacedPosition(part?.transform, cloneObject, out position);

    private static bool TryTransformPosition(UnityEngine.Transform placed, GameObject cloneObject,
        out UnityEngine.Vector3 position) =>
        TryPlacedPosition(placed, cloneObject, out position);

    /// <summary>
    /// Shared check behind both TryTransformPosition overloads.
    /// </summary>
    private static bool TryPlacedPosition(UnityEngine.Transform placed, GameObject cloneObject,
        out UnityEngine.Vector3 position)
    {
        position = default;
        try
        {
            // A non-finite position is refused so NaN or infinity never reaches the midpoint
            // correction.
            if (placed == null || !IsFinite(placed.position)) return false;
            // A reference pointing outside the clone, such as back into the source, is refused.
            if (!placed.IsChildOf(cloneObject.transform)) return false;
            position = placed.position;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Merged world-AABB centre of the clone's renderers (null-guarded per item).</summary>
    private static bool TryRendererBoundsCentre(GameObject cloneObject, out UnityEngine.Vector3 centre)
    {
        centre = default;
        try
        {
            // Inactive renderers are included because this can run while the clone is still
            // inactive.
            var renderers = cloneObject.GetComponentsInChildren<UnityEngine.Renderer>(true);
            var found = false;
            // The merge starts from the first valid renderer, not from this default: the default
            // is a zero-size box at the origin, and encapsulating it would pull the centre towards
            // (0,0,0).
            var merged = default(UnityEngine.Bounds);
            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null || !IsFinite(renderer.bounds.center)) continue;
                if (!found) { merged = renderer.bounds; found = true; }
                else merged.Encapsulate(renderer.bounds);
            }
            if (!found) return false;
            centre = merged.center;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lowest finite point of the world bounds of all renderers and colliders under the root,
    /// inactive ones included.
    /// </summary>
    private static bool TryLowestChildHeight(GameObject root, out float lowest)
    {
        // No try/catch here, so an exception reaches the caller, which is inside
        // TrySpawnCheckpoint's catch. Infinity is the starting value, so any finite bound lowers
        // it.
        lowest = float.PositiveInfinity;
        var found = false;
        // Inactive renderers and colliders count, since the clone is still inactive during
        // placement.
        var renderers = root.GetComponentsInChildren<UnityEngine.Renderer>(true);
        for (var i = 0; i < renderers.Length; i++)
        {
            var renderer = renderers[i];
            if (renderer == null || !IsFinite(renderer.bounds.min)) continue;
            lowest = Math.Min(lowest, renderer.bounds.min.y);
            found = true;
        }
        // Colliders are included as well as renderers, so invisible collision geometry below the
        // visible mesh also counts.
        var colliders = root.GetComponentsInChildren<UnityEngine.Collider>(true);
        for (var i = 0; i < colliders.Length; i++)
        {
            var collider = colliders[i];
            if (collider == null || !IsFinite(collider.bounds.min)) continue;
            lowest = Math.Min(lowest, collider.bounds.min.y);
            found = true;
        }
        // False when no finite bound exists. In that case lowest is left at positive infinity.
        return found;
    }

    /// <summary>
    /// Called after the network spawn. If Enable throws, or returns without reaching the Enabled
    /// state, the state is set locally and ApplyState is run directly.
    /// </summary>
    private void EnableClone(RoadCheckpoint checkpoint)
    {
        try
        {
            checkpoint.Enable(null);
        }
        catch (Exception e)
        {
            _warn("OC checkpoint enable RPC threw (" + e.GetType().Name + ").");
        }
        // Checked even after a successful Enable, so the clone ends up Enabled either way.
        if (checkpoint.ActivationState != RoadCheckpoint.ECheckpointState.Enabled)
        {
            checkpoint.ActivationState = RoadCheckpoint.ECheckpointState.Enabled;
            checkpoint.ApplyState();
        }
    }

    /// <summary>
    /// Cleanup for a partial clone. A throw is reported and swallowed so it cannot hide the status
    /// the caller is about to return.
    /// </summary>
    private void DestroyQuiet(GameObject root)
    {
        try { UnityEngine.Object.Destroy(root); }
        catch (Exception e) { _warn("OC checkpoint cleanup threw (" + e.GetType().Name + ")."); }
    }

    /// <summary>
    /// True only when all three components are finite; any NaN or infinity makes the whole point
    /// unusable.
    /// </summary>
    private static bool IsFinite(UnityEngine.Vector3 point)
    {
        return float.IsFinite(point.x) && float.IsFinite(point.y) && float.IsFinite(point.z);
    }

    /// <summary>
    /// One tracked clone: its label for log lines, the copied root passed to Destroy, the
    /// checkpoint returned by the reads, and the NetworkObject, which is null for a local-only
    /// clone.
    /// </summary>
    private sealed record SpawnedCheckpoint(
        string Label, GameObject Root, RoadCheckpoint Checkpoint, NetworkObject Network);
}
