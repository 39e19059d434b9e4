/*
 * Drives one NPC, looked up by the id oc_chapter3_arthur, through S1API, Unity and the native NPC
 * component, and reports each step as a status plus a readable reason instead of throwing. Each
 * Try method resolves the contact again, returns early when the runtime is disposed, and mostly
 * skips bodies whose network object is not yet spawned. Come and leave walks pick points from a
 * navmesh ring around the player, then record resume and timing state that TryResumeWalk and
 * TryFacePlayer read later. HQ placement turns a local spot into a world point from the interior's
 * origin and passes this runtime to Chapter3ArthurHqPlacer. The HQ body steps are the explicit
 * IChapter3ArthurHqBody members. Parking moves the body to a far-off point and deactivates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;
using UnityEngine;
using UnityEngine.AI;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The HQ body steps are explicit interface members, so callers reach them only through an
/// IChapter3ArthurHqBody reference such as this runtime handed to the placer.
/// </summary>
public sealed class S1ApiChapter3ArthurRuntime : IChapter3ArthurWorld, IChapter3ArthurHqBody
{
    /// <summary>
    /// Far below any playable ground (Y = -10000), so a body moved here is out of sight. It is
    /// public so other code can use the same point.
    /// </summary>
    public static readonly (float X, float Y, float Z) ParkingPoint = (0f, -10000f, 0f);

    /// <summary>
    /// How far NavMesh.SamplePosition may search from a ring point for the nearest navmesh
    /// position; a ring point with no navmesh within 1.5 m gives no candidate.
    /// </summary>
    private const float NavMeshSampleRadius = 1.5f;
    /// <summary>
    /// Passed as the world-text duration to ShowWorldText and echoed in the say reason.
    /// </summary>
    private const float SaySeconds = 5f;
    /// <summary>
    /// Caps how many candidates one come or leave call will try before giving up, even when the
    /// ring produced more.
    /// </summary>
    private const int MaxPlacementTries = 8;

    /// <summary>
    /// Half-angle of the view cone used by ReadInPlayerView, so the full cone is 120 degrees wide,
    /// limited to 80 m on the ground plane.
    /// </summary>
    private const float ViewConeHalfAngleDegrees = 60f;
    private const float ViewMaxMetres = 80f;
    /// <summary>
    /// Sink for every failure message; most messages carry only the exception type name, and the
    /// read path also carries a message cut to MaxWarnMessageLength.
    /// </summary>
    private readonly Action<string> _warn;
    /// <summary>
    /// Read only through HasAuthority, which turns a throwing delegate into false.
    /// </summary>
    private readonly Func<bool> _hasAuthority;

    // Resume state for the walk: either back onto the player or to a fixed target.
    private bool _disposed;
    /// <summary>
    /// Set only by a successful come. When true, TryResumeWalk walks back to the player's current
    /// position and ignores _resumeTarget.
    /// </summary>
    private bool _resumeToPlayer;
    /// <summary>
    /// Meaningful only while _hasResumeTarget is true; a successful leave sets both, and a failed
    /// come or leave clears the flag.
    /// </summary>
    private Vector3 _resumeTarget;
    private bool _hasResumeTarget;

    // The player-chosen HQ spot, kept for the session only.
    private Vector3? _lastHqSpot;
    /// <summary>
    /// Set by a successful TryCaptureHqSpot and preferred over Chapter3ArthurHqSpot's defaults in
    /// TryPlaceAtHq. The Y of the stored local point is not used there, because placement
    /// recomputes Y from FloorTopY.
    /// </summary>
    private ((float X, float Y, float Z) Local, float YawDegrees)? _hqSpotOverride;

    /// <summary>
    /// Starts at the default HQ yaw, but it is only read together with _lastHqSpot, and
    /// TryPlaceAtHq always sets the two together.
    /// </summary>
    private float _lastHqYaw = Chapter3ArthurHqSpot.YawDegrees;

    /// <summary>
    /// Built once in the constructor; BeginWalk and EndWalk calls on it bracket every walk this
    /// runtime issues.
    /// </summary>
    private readonly IChapter3ArthurSpeedControl _walkSpeed;
    /// <summary>
    /// Where the body stood when a come or leave walk was issued. DescribeComeArrival measures from
    /// here.
    /// </summary>
    private Vector3 _walkIssuedFrom;
    /// <summary>
    /// Time.realtimeSinceStartup at issue time; unscaled real time, so a paused or slowed game
    /// still advances the measured walk duration.
    /// </summary>
    private float _walkIssuedAt;
    /// <summary>
    /// True from a successful come or leave until the arrival is described, or a park or HQ
    /// placement ends the walk, so an arrival is reported at most once.
    /// </summary>
    private bool _walkTracked;

    /// <summary>
    /// Default cut-off for Truncate, used when the read path puts an exception message into a
    /// warning.
    /// </summary>
    private const int MaxWarnMessageLength = 160;

    public S1ApiChapter3ArthurRuntime(Action<string> warn, Func<bool> hasAuthority)
    {
        // Both delegates are required; a null argument fails construction instead of failing later
        // inside a Try method.
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
        _hasAuthority = hasAuthority ?? throw new ArgumentNullException(nameof(hasAuthority));
        // The speed control gets a resolver callback instead of a body, so it looks the NPC up
        // again each time it needs the game object.
        _walkSpeed = new S1ApiChapter3ArthurSpeedControl(ResolveSpeedBody, warn);
    }

    /// <summary>
    /// Any exception from the authority delegate counts as no authority, so the guarded mutations
    /// answer Rejected instead of throwing.
    /// </summary>
    public bool HasAuthority
    {
        get
        {
            try { return _hasAuthority(); } catch { return false; }
        }
    }

    /// <summary>
    /// Status and snapshot split three cases: Unavailable when disposed or there is no local
    /// player, Ready with an absent snapshot when the NPC is not registered, and Faulted with an
    /// absent snapshot when any read throws.
    /// </summary>
    public Chapter3ArthurReadStatus TryReadArthur(out Chapter3ArthurSnapshot snapshot)
    {
        // Pre-set so that every early return leaves the caller a defined, absent snapshot.
        snapshot = Chapter3ArthurSnapshot.Absent();
        if (_disposed) return Chapter3ArthurReadStatus.Unavailable;
        try
        {
            var player = S1API.Entities.Player.Local;
            if (player == null) return Chapter3ArthurReadStatus.Unavailable;

            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                // A missing contact is a normal Ready state, not a failure; the registration count
                // is still filled in so duplicate or missing registrations show up.
                snapshot = Chapter3ArthurSnapshot.Absent() with { RegisteredCount = CountRegistrations() };
                return Chapter3ArthurReadStatus.Ready;
            }

            var position = contact.Position;
            var movement = contact.Movement;
            var body = contact.gameObject;

            // Present means the NPC is registered; Spawned additionally needs a live body whose
            // network object reports spawned.
            bool bodyActive = body != null && IsSpawned(body);

            var playerPosition = player.Position;
            // Ground-plane distance only, Y ignored: NPC at (3, 10, 4) and player at (0, 0, 0)
            // give 5 m, not about 11.2 m.
            var delta = new Vector3(position.x - playerPosition.x, 0f, position.z - playerPosition.z);

            snapshot = new Chapter3ArthurSnapshot(
                Present: true,
                Spawned: bodyActive,
                Visible: contact.IsVisible,
                Moving: movement != null && movement.IsMoving,
                Conscious: contact.IsConscious,
                Position: (position.x, position.y, position.z),
                DistanceToPlayer: delta.magnitude,
                RegisteredCount: CountRegistrations(),
                Health: ReadHealth(contact),
                InPlayerView: ReadInPlayerView(player, position));
            return Chapter3ArthurReadStatus.Ready;
        }
        catch (Exception exception)
        {
            // The message is cut to 160 characters so a verbose exception cannot flood the log.
            _warn($"OC-130 Arthur read failed ({exception.GetType().Name}): {Truncate(exception.Message)}");
            snapshot = Chapter3ArthurSnapshot.Absent();
            return Chapter3ArthurReadStatus.Faulted;
        }
    }

    /// <summary>
    /// Disposal or any exception from the filter reads as no impact.
    /// </summary>
    public bool PollArthurImpact()
    {
        if (_disposed) return false;
        try { return Chapter3ArthurResponseFilter.PollImpact(); } catch { return false; }
    }

    /// <summary>
    /// Only relocates the registered NPC to ParkingPoint. It does not stop, deactivate or hide the
    /// body and does not check the spawn state, so it can run while a spawn is still pending.
    /// </summary>
    public Chapter3ArthurMutationStatus TryMoveOutOfSight(out string reason)
    {
        reason = "the Arthur pre-spawn move did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        if (!HasAuthority)
        {
            reason = "the Arthur runtime has no host authority.";
            return Chapter3ArthurMutationStatus.Rejected;
        }
        try
        {
            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                reason = "no Arthur resolved to that id.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            if (contact.Movement == null)
            {
                reason = "Arthur has no movement.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }

            // The movement component is required above but not used; only the position is changed.
            contact.Position = new Vector3(ParkingPoint.X, ParkingPoint.Y, ParkingPoint.Z);
            reason = $"moved to {contact.Position}; spawn still pending.";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-130 Arthur pre-spawn move failed ({exception.GetType().Name}).");
            reason = $"the Arthur pre-spawn move threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Requires host authority and a spawned body. On success the NPC is stopped, its walk speed
    /// restored, moved to ParkingPoint, deactivated and forced invisible.
    /// </summary>
    public Chapter3ArthurMutationStatus TryParkArthur(out string reason)
    {
        reason = "the Arthur park did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        if (!HasAuthority)
        {
            reason = "the Arthur runtime has no host authority.";
            return Chapter3ArthurMutationStatus.Rejected;
        }
        try
        {
            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                reason = "no Arthur resolved to that id.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }

            // Stop him, move him out of sight and take the body down.
            var movement = contact.Movement;
            if (movement != null)
            {
                // The stop happens before the spawn check, so even a body that is then refused as
                // a pending spawn has been told to stop.
                movement.Stop();
            }

            var body = contact.gameObject;
            if (body == null)
            {
                reason = "Arthur has no game object.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            // A pending spawn is not parked.
            if (!IsSpawned(body))
            {
                reason = "Arthur isn't spawned yet; refusing to park a pending spawn.";
                return Chapter3ArthurMutationStatus.Rejected;
            }

            // Restore the walk speed first, then park.
            Chapter3ArthurWalkSpeed.EndWalk(_walkSpeed, true);
            // A parked NPC has no walk to report, so a later face does not describe a stale
            // arrival.
            _walkTracked = false;
            // Runs before the body is deactivated, while the placer can still reach its
            // components.
            RestoreMovementForWalk();

            // Position first, then deactivate, then force invisible; the reason string reads the
            // position back after the move.
            contact.Position = new Vector3(ParkingPoint.X, ParkingPoint.Y, ParkingPoint.Z);
            body.SetActive(false);
            var native = body.GetComponent<Il2CppScheduleOne.NPCs.NPC>();
            if (native != null)
            {
                native.SetVisible(false, true);
            }
            reason = $"stopped, moved to {contact.Position}, deactivated, visible forced false.";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-130 Arthur park failed ({exception.GetType().Name}).");
            reason = $"the Arthur park threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Checks every expected appearance path and names each unresolved one. Returns Ambiguous, not
    /// a failure, when any path is missing, and does not require the NPC to exist or be spawned.
    /// </summary>
    public Chapter3ArthurMutationStatus TryVerifyAppearancePaths(out string reason)
    {
        reason = "the Arthur appearance verification did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        try
        {
            var failures = new List<string>();
            foreach (var path in Chapter3ArthurAppearance.ExpectedPaths)
            {
                if (!TryResolveAvatarObject(path))
                {
                    failures.Add(path);
                    _warn($"OC-130 Arthur appearance: unresolved path '{path}'.");
                }
            }
            // An empty ExpectedPaths list gives "all 0 appearance paths resolved." and Succeeded.
            var total = Chapter3ArthurAppearance.ExpectedPaths.Count;
            reason = failures.Count == 0
                ? $"all {total} appearance paths resolved."
                : $"{failures.Count} of {total} appearance paths unresolved: {string.Join(", ", failures)}.";
            return failures.Count == 0 ? Chapter3ArthurMutationStatus.Succeeded : Chapter3ArthurMutationStatus.Ambiguous;
        }
        catch (Exception exception)
        {
            _warn($"OC-130 Arthur appearance verification failed ({exception.GetType().Name}).");
            reason = $"the Arthur appearance verification threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Unparks the NPC at a ring point around the player and starts a walk back to the player. If
    /// no tried point has a path, it re-parks and returns Ambiguous. This method checks no host
    /// authority itself, though the re-park inside it does.
    /// </summary>
    public Chapter3ArthurMutationStatus TryComeArthur(out string reason)
    {
        reason = "the Arthur come did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }

        try
        {
            var player = S1API.Entities.Player.Local;
            if (player == null)
            {
                reason = "the local player was not available.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                reason = "no Arthur resolved to that id.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var playerTransform = player.Transform;
            if (playerTransform == null)
            {
                reason = "the local player transform was not available.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var body = contact.gameObject;
            if (body == null)
            {
                reason = "Arthur has no game object.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            // The body must already exist; a pending spawn is not activated.
            if (!IsSpawned(body))
            {
                reason = "Arthur isn't spawned yet.";
                return Chapter3ArthurMutationStatus.Rejected;
            }
            var movement = contact.Movement;
            if (movement == null)
            {
                reason = "Arthur has no movement.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }

            // Captured once, so every candidate is judged against the same player position even if
            // the player moves during the loop.
            var playerPoint = player.Position;
            // Movement is restored before any candidate is tried, because the path check below
            // goes through the same movement component.
            RestoreMovementForWalk();
            // Three radii times 12 sectors give at most 36 candidates, fewer where the navmesh
            // sample misses.
            var candidates = EvaluateRingCandidates(
                playerPoint,
                playerTransform.forward,
                new[] { 20f, 25f, 30f });

            // Candidates behind the player first, ahead second — never pick a point the agent cannot walk from.
            var excluded = new HashSet<string>(StringComparer.Ordinal);
            // At most 8 tries. Each failed candidate is excluded by its position key, so the
            // selector cannot return it again.
            for (var attempt = 0; attempt < MaxPlacementTries; attempt++)
            {
                // The Where is lazy, so every call to the selector sees the exclusion set as it
                // stands at that attempt.
                var candidate = Chapter3ArthurPlacement.SelectComeCandidate(
                    candidates.Where(candidate => !excluded.Contains(Describe(candidate))));
                if (candidate == null)
                {
                    break;
                }

                var point = new Vector3(candidate.Point.X, candidate.Point.Y, candidate.Point.Z);
                // The body is teleported and shown before the path check because CanGetTo is asked
                // from the body's current position. A rejected point leaves the body there until
                // the next try or the final re-park.
                contact.Position = point;
                body.SetActive(true);
                var native = body.GetComponent<Il2CppScheduleOne.NPCs.NPC>();
                if (native != null)
                {
                    native.SetVisible(true, true);
                }

                // Succeeds only if the agent can get within 2 m of the player from this point.
                if (movement.CanGetTo(playerPoint, 2f))
                {
                    contact.Goto(playerPoint);

                    // Resume now follows the player. The fixed leave target is dropped so
                    // TryResumeWalk takes the player branch.
                    _resumeToPlayer = true;
                    _hasResumeTarget = false;
                    // The speed note that BeginWalk returns is appended to the reason through
                    // WithWalkNote.
                    var walkNote = Chapter3ArthurWalkSpeed.BeginWalk(_walkSpeed, true);
                    // The issue point is the teleport point, not the parked position, so the
                    // arrival distance measures only the walk.
                    _walkIssuedFrom = point;
                    _walkIssuedAt = Time.realtimeSinceStartup;
                    _walkTracked = true;
                    reason = WithWalkNote(
                        $"unparked at {point} ({candidate.DistanceToPlayer:0.0} m, {(candidate.BehindPlayer ? "behind" : "ahead of")} the player), CanGetTo true, approach issued.",
                        walkNote);
                    return Chapter3ArthurMutationStatus.Succeeded;
                }

                // Excluded by its rounded position key; two candidates that sampled to the same
                // point share one key and drop out together.
                excluded.Add(Describe(candidate));
            }

            // Neither resume branch should fire after a failed come, so TryResumeWalk reports that
            // nothing was issued.
            _resumeToPlayer = false;
            _hasResumeTarget = false;
            // The park result is only folded into the message; its status does not change this
            // method's Ambiguous result.
            TryParkArthur(out var parkReason);
            // An empty candidate list means every ring point missed the navmesh; otherwise
            // excluded.Count is the number of distinct points that had no path.
            reason = candidates.Count == 0
                ? "no navmesh point found on the 20-30 m ring; re-parked."
                : $"no reachable come point after {excluded.Count} tries; re-parked ({parkReason}).";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
        catch (Exception exception)
        {
            _warn($"OC-130 Arthur come failed ({exception.GetType().Name}).");
            reason = $"the Arthur come threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Shows text above the spawned NPC. Blank text and a pending spawn are Rejected; a missing
    /// contact, body or dialogue is Unavailable.
    /// </summary>
    public Chapter3ArthurMutationStatus TrySayArthur(string text, out string reason)
    {
        reason = "the Arthur say did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        // Checked before any lookup, so blank text is refused even when the NPC does not exist.
        if (string.IsNullOrWhiteSpace(text))
        {
            reason = "there was no text to say.";
            return Chapter3ArthurMutationStatus.Rejected;
        }
        try
        {
            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                reason = "no Arthur resolved to that id.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var body = contact.gameObject;
            if (body == null)
            {
                reason = "Arthur has no game object.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            // A pending spawn says nothing; this is a skip, not a failure.
            if (!IsSpawned(body))
            {
                reason = "Arthur isn't spawned yet.";
                return Chapter3ArthurMutationStatus.Rejected;
            }
            var dialogue = contact.Dialogue;
            if (dialogue == null)
            {
                reason = "Arthur has no dialogue.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            // The reason quotes at most 80 characters of the text, but the full text is what gets
            // shown.
            dialogue.ShowWorldText(text, SaySeconds);
            reason = $"showed \"{Truncate(text, 80)}\" for {SaySeconds} seconds.";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-130 Arthur say failed ({exception.GetType().Name}).");
            reason = $"the Arthur say threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Fires one named animator trigger on the native NPC component. Blank triggers are refused
    /// before any lookup, and the reason quotes at most 40 characters of the name.
    /// </summary>
    public Chapter3ArthurMutationStatus TryPlayAnimationTrigger(string trigger, out string reason)
    {
        reason = "the Arthur animation did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        if (string.IsNullOrWhiteSpace(trigger))
        {
            reason = "there was no trigger to play.";
            return Chapter3ArthurMutationStatus.Rejected;
        }
        try
        {
            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                reason = "no Arthur resolved to that id.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var body = contact.gameObject;
            if (body == null)
            {
                reason = "Arthur has no game object.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            // Same guard as the say path: skip a pending spawn, do not throw.
            if (!IsSpawned(body))
            {
                reason = "Arthur isn't spawned yet.";
                return Chapter3ArthurMutationStatus.Rejected;
            }
            var native = body.GetComponent<Il2CppScheduleOne.NPCs.NPC>();
            if (native == null)
            {
                reason = "Arthur has no native NPC.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            // Unlike the dialogue path, this goes to the native component directly, because the
            // trigger call lives there.
            native.SetAnimationTrigger(trigger);
            reason = $"played animation trigger \"{Truncate(trigger, 40)}\".";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-135 Arthur animation failed ({exception.GetType().Name}).");
            reason = $"the Arthur animation threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Sends the spawned NPC away to a reachable ring point farther out than the come ring, and
    /// records that point as the resume target. Unlike come, a failure leaves him where he stands
    /// instead of re-parking.
    /// </summary>
    public Chapter3ArthurMutationStatus TryLeaveArthur(out string reason)
    {
        reason = "the Arthur leave did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        try
        {
            var player = S1API.Entities.Player.Local;
            if (player == null)
            {
                reason = "the local player was not available.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                reason = "no Arthur resolved to that id.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var body = contact.gameObject;
            if (body == null)
            {
                reason = "Arthur has no game object.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            if (!IsSpawned(body))
            {
                reason = "Arthur isn't spawned yet.";
                return Chapter3ArthurMutationStatus.Rejected;
            }
            var playerTransform = player.Transform;
            if (playerTransform == null)
            {
                reason = "the local player transform was not available.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var movement = contact.Movement;
            if (movement == null)
            {
                reason = "Arthur has no movement.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }

            RestoreMovementForWalk();
            // Radii 25, 30 and 35 m keep the leave point beyond the 20 to 30 m come ring.
            var candidates = EvaluateRingCandidates(
                player.Position,
                playerTransform.forward,
                new[] { 25f, 30f, 35f });

            var excluded = new HashSet<string>(StringComparer.Ordinal);
            for (var attempt = 0; attempt < MaxPlacementTries; attempt++)
            {
                var candidate = Chapter3ArthurPlacement.SelectLeaveCandidate(
                    candidates.Where(candidate => !excluded.Contains(Describe(candidate))));
                if (candidate == null)
                {
                    break;
                }
                var target = new Vector3(candidate.Point.X, candidate.Point.Y, candidate.Point.Z);
                // No teleport here: reachability is asked from where the NPC already stands, with
                // no arrival distance passed.
                if (movement.CanGetTo(target))
                {
                    contact.Goto(target);
                    _resumeToPlayer = false;
                    // A fixed target, so a resumed leave keeps heading to the same point even
                    // after the player moves.
                    _resumeTarget = target;
                    _hasResumeTarget = true;
                    var walkNote = Chapter3ArthurWalkSpeed.BeginWalk(_walkSpeed, true);
                    // The current position is the start of the walk, because leave does not move
                    // the body before walking.
                    _walkIssuedFrom = contact.Position;
                    _walkIssuedAt = Time.realtimeSinceStartup;
                    _walkTracked = true;
                    reason = WithWalkNote(
                        $"walking to {target} ({candidate.DistanceToPlayer:0.0} m, {(candidate.BehindPlayer ? "behind" : "ahead of")} the player); the pump parks him on arrival.",
                        walkNote);
                    return Chapter3ArthurMutationStatus.Succeeded;
                }
                excluded.Add(Describe(candidate));
            }

            // A failed leave clears both resume branches, so a later TryResumeWalk reports that no
            // walk was issued.
            _resumeToPlayer = false;
            _hasResumeTarget = false;
            reason = candidates.Count == 0
                ? "no navmesh point found on the 30 m ring."
                : $"no reachable leave point after {excluded.Count} tries.";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
        catch (Exception exception)
        {
            _warn($"OC-130 Arthur leave failed ({exception.GetType().Name}).");
            reason = $"the Arthur leave threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Ends any walk, stops the NPC and turns him toward the player through the movement component.
    /// When a come or leave walk was being tracked, the arrival distance and time are appended,
    /// once.
    /// </summary>
    public Chapter3ArthurMutationStatus TryFacePlayer(out string reason)
    {
        reason = "the Arthur face did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        try
        {
            var player = S1API.Entities.Player.Local;
            if (player == null)
            {
                reason = "the local player was not available.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                reason = "no Arthur resolved to that id.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var body = contact.gameObject;
            if (body == null)
            {
                reason = "Arthur has no game object.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            if (!IsSpawned(body))
            {
                reason = "Arthur isn't spawned yet.";
                return Chapter3ArthurMutationStatus.Rejected;
            }
            var movement = contact.Movement;
            if (movement == null)
            {
                reason = "Arthur has no movement.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }

            // End the walk speed, stop, then face.
            Chapter3ArthurWalkSpeed.EndWalk(_walkSpeed, true);
            // The stop comes before FacePoint so that an active path does not keep turning the
            // body away again.
            movement.Stop();
            movement.FacePoint(player.Position);
            // DescribeComeArrival clears the tracking flag, so a second face reports no arrival
            // note.
            reason = WithWalkNote("stopped and faced the player.", DescribeComeArrival(contact));
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-130 Arthur face failed ({exception.GetType().Name}).");
            reason = $"the Arthur face threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Stores the player's spot inside the HQ, relative to the interior's origin, as the override
    /// for later placements. A player outside the HQ frame is Rejected and the previous override is
    /// kept.
    /// </summary>
    public Chapter3ArthurMutationStatus TryCaptureHqSpot(out (float X, float Y, float Z) local, out float yawDegrees, out string reason)
    {
        // The out values default to the origin and the default HQ yaw, so a caller that ignores
        // the status still gets defined numbers.
        local = (0f, 0f, 0f);
        yawDegrees = Chapter3ArthurHqSpot.YawDegrees;
        reason = "the HQ spot capture did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        try
        {
            // The interior is found by object name; a missing or inactive interior means the HQ is
            // not built.
            var interior = GameObject.Find("OC_SyndicateHQ_Interior");
            if (interior == null || !interior.activeInHierarchy)
            {
                reason = "the HQ interior is not created.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var player = S1API.Entities.Player.Local;
            if (player == null)
            {
                reason = "the local player was not available.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var playerTransform = player.Transform;
            if (playerTransform == null)
            {
                reason = "the local player transform was not available.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }

            var origin = interior.transform.position;
            var playerPosition = player.Position;
            (float X, float Y, float Z) captured = Chapter3ArthurHqSpot.ToLocal(
                (playerPosition.x, playerPosition.y, playerPosition.z),
                (origin.x, origin.y, origin.z));

            // Reject before anything overwrites _hqSpotOverride.
            if (!Chapter3ArthurHqSpot.IsInsideFrame(captured))
            {
                reason = "Arthur HQ spot capture refused: the player is not inside the HQ.";
                return Chapter3ArthurMutationStatus.Rejected;
            }

            // The player's own height is replaced by the floor top, so capturing while jumping or
            // crouching still puts the spot on the floor.
            local = (captured.X, FloorTopY(), captured.Z);
            // Euler Y from the player's rotation, in Unity's 0 to 360 degree range.
            yawDegrees = playerTransform.rotation.eulerAngles.y;
            _hqSpotOverride = (local, yawDegrees);

            reason = "captured the player's spot as Arthur's HQ spot for the session.";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur HQ spot capture failed ({exception.GetType().Name}).");
            reason = $"the HQ spot capture threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Checks that the NPC is registered and spawned, then leaves the actual turning to the placer.
    /// </summary>
    public Chapter3ArthurMutationStatus TryFacePlayerAtHq(out string reason)
    {
        reason = "the Arthur HQ face did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        try
        {
            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                reason = "no Arthur resolved to that id.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var body = contact.gameObject;
            if (body == null)
            {
                reason = "Arthur has no game object.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            if (!IsSpawned(body))
            {
                reason = "Arthur isn't spawned yet.";
                return Chapter3ArthurMutationStatus.Rejected;
            }
            // Passes this runtime along; its reason and status come back unchanged.
            return Chapter3ArthurHqPlacer.TryFacePlayer(this, out reason);
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur HQ face failed ({exception.GetType().Name}).");
            reason = $"the Arthur HQ face threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    // Puts the body back at the HQ spot and re-aims it.
    public Chapter3ArthurMutationStatus TryPlaceAtHq(out string reason)
    {
        // Ends any walk and clears walk tracking before placing. With the interior present it
        // computes the world spot and hands it to the placer. Without it, the last placed spot is
        // re-applied directly.
        reason = "the Arthur HQ place did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        try
        {
            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                reason = "no Arthur resolved to that id.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var body = contact.gameObject;
            if (body == null)
            {
                reason = "Arthur has no game object.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            if (!IsSpawned(body))
            {
                reason = "Arthur isn't spawned yet.";
                return Chapter3ArthurMutationStatus.Rejected;
            }
            // End any walk before the placer re-aims the body.
            Chapter3ArthurWalkSpeed.EndWalk(_walkSpeed, true);
            _walkTracked = false;

            // Looked up again on every call because the interior can be created or removed between
            // calls.
            var interior = GameObject.Find("OC_SyndicateHQ_Interior");
            if (interior == null || !interior.activeInHierarchy)
            {
                // Hold the last place the HQ spot was real.
                if (_lastHqSpot.HasValue)
                {
                    // Direct transform writes, without the placer's steps, keep the body at the
                    // last real HQ position while the interior is gone.
                    body.transform.position = _lastHqSpot.Value;
                    body.transform.rotation = Quaternion.Euler(0f, _lastHqYaw, 0f);
                    reason = "the HQ interior is gone; holding the last HQ spot.";
                    // Reported as Unavailable even though the body was moved, so callers can tell
                    // a held position from a real placement.
                    return Chapter3ArthurMutationStatus.Unavailable;
                }
                reason = "the HQ interior is not created.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            // A captured override wins; otherwise the model's default spot and yaw are used.
            var localSpot = _hqSpotOverride?.Local ?? Chapter3ArthurHqSpot.Local;
            var yawDegrees = _hqSpotOverride?.YawDegrees ?? Chapter3ArthurHqSpot.YawDegrees;
            var origin = interior.transform.position;
            // Local X and Z are offsets from the interior origin, and Y is the floor top: origin
            // (100, 0, 50), local X 2 and Z -3, floor top 0.2 give (102, 0.2, 47).
            var spot = new Vector3(
                origin.x + localSpot.X,
                origin.y + FloorTopY(),
                origin.z + localSpot.Z);
            // Recorded before the placer runs, so a later call made while the interior is missing
            // can fall back to this spot even if placement itself failed.
            _lastHqSpot = spot;
            _lastHqYaw = yawDegrees;
            // This runtime is passed in; it implements the IChapter3ArthurHqBody steps below.
            return Chapter3ArthurHqPlacer.TryPlace(this, (spot.x, spot.y, spot.z), yawDegrees, out reason);
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur HQ place failed ({exception.GetType().Name}).");
            reason = $"the Arthur HQ place threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Issues the last come or leave walk again with a fresh destination. It does not reset the
    /// walk start point or time, so a later arrival note still measures from the first issue.
    /// </summary>
    public Chapter3ArthurMutationStatus TryResumeWalk(out string reason)
    {
        reason = "the Arthur walk re-issue did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        try
        {
            var contact = S1API.Entities.NPC.Get("oc_chapter3_arthur");
            if (contact == null)
            {
                reason = "no Arthur resolved to that id.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            var body = contact.gameObject;
            if (body == null)
            {
                reason = "Arthur has no game object.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            if (!IsSpawned(body))
            {
                reason = "Arthur isn't spawned yet.";
                return Chapter3ArthurMutationStatus.Rejected;
            }
            var movement = contact.Movement;
            if (movement == null)
            {
                reason = "Arthur has no movement.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }

            // The destination is recomputed now — the player may have moved.
            RestoreMovementForWalk();
            Vector3 destination;
            // The player branch wins when both flags could apply, and neither set means nothing to
            // resume.
            if (_resumeToPlayer)
            {
                var player = S1API.Entities.Player.Local;
                if (player == null)
                {
                    reason = "the local player was not available.";
                    return Chapter3ArthurMutationStatus.Unavailable;
                }
                destination = player.Position;
            }
            else if (_hasResumeTarget)
            {
                destination = _resumeTarget;
            }
            else
            {
                reason = "no walk target was issued to resume.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            // Walk tracking is left as it was; only the destination and the walk speed are
            // reapplied.
            contact.Goto(destination);
            var walkNote = Chapter3ArthurWalkSpeed.BeginWalk(_walkSpeed, true);
            reason = WithWalkNote($"re-issued the walk to {destination}.", walkNote);
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur walk re-issue failed ({exception.GetType().Name}).");
            reason = $"the Arthur walk re-issue threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// An empty note leaves the reason unchanged; otherwise the note follows after one space.
    /// </summary>
    private static string WithWalkNote(string reason, string note)
        => note.Length == 0 ? reason : $"{reason} {note}";

    // Null on a miss simply means "nothing to restore".
    private GameObject ResolveSpeedBody()
    {
        try
        {
            // Any lookup failure collapses to null.
            return S1API.Entities.NPC.Get("oc_chapter3_arthur")?.gameObject;
        }
        catch
        {
            return null;
        }
    }

    // Walk distance against walk time since the walk was issued; cleared at most once.
    private string DescribeComeArrival(S1API.Entities.NPC contact)
    {
        // Computes how far and how long the last tracked walk took, and stops tracking before
        // measuring so that even a throw below cannot report it twice.
        if (!_walkTracked)
        {
            return string.Empty;
        }
        _walkTracked = false;
        try
        {
            var arrival = contact.Position;
            // Ground-plane distance only, like the snapshot distance, so slopes and stairs do not
            // inflate it.
            var delta = new Vector3(
                arrival.x - _walkIssuedFrom.x,
                0f,
                arrival.z - _walkIssuedFrom.z);
            // For example, a start at (0, 0, 0), an arrival at (9, 2, 12) and 5 s elapsed give 15
            // m in 5 s to DescribeArrival.
            return Chapter3ArthurWalkSpeed.DescribeArrival(
                delta.magnitude,
                Time.realtimeSinceStartup - _walkIssuedAt);
        }
        catch
        {
            return string.Empty;
        }
    }

    // Best-effort: a thrown movement restore must not fail a move.
    private void RestoreMovementForWalk()
    {
        // Every caller goes on regardless of the result; a failure only produces a warning.
        try
        {
            // Delegates to the placer with this runtime, and any status other than Succeeded is
            // logged with its reason.
            var status = Chapter3ArthurHqPlacer.TryRestoreForWalk(this, out var reason);
            if (status != Chapter3ArthurMutationStatus.Succeeded)
            {
                _warn($"OC-132 Arthur movement restore {status}: {reason}");
            }
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur movement restore threw {exception.GetType().Name}.");
        }
    }

    /// <summary>
    /// Shares the contact and body resolution of the other HQ steps, so disposal and a missing NPC
    /// give the same Unavailable reasons there.
    /// </summary>
    Chapter3ArthurMutationStatus IChapter3ArthurHqBody.TryActivateBody(out string reason)
    {
        reason = "the HQ body activate did not run.";
        // The reason set from the resolver replaces the placeholder; on failure it is returned as
        // is.
        var resolution = TryResolveHqContact(out _, out var body, out reason);
        if (resolution != Chapter3ArthurMutationStatus.Succeeded)
        {
            return resolution;
        }
        try
        {
            // No spawn check here, unlike the public Try methods; the body is activated whatever
            // its network state.
            body!.SetActive(true);
            reason = "activated the body.";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur HQ activate failed ({exception.GetType().Name}).");
            reason = $"the HQ body activate threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    // Stop first when disabling, flip the movement flag, then set every agent on the body directly.
    Chapter3ArthurMutationStatus IChapter3ArthurHqBody.TrySetAgentEnabled(bool enabled, out string reason)
    {
        reason = "the HQ agent step did not run.";
        // The native movement component is needed because the agent toggle is made on it and on
        // its agent field.
        var resolution = TryResolveHqMovement(out var contact, out var movement, out reason);
        if (resolution != Chapter3ArthurMutationStatus.Succeeded)
        {
            return resolution;
        }
        try
        {
            if (!enabled)
            {
                // Stopping first keeps a disabled agent from being left mid-path; a throw here is
                // ignored so the disable still happens.
                try { contact!.Movement?.Stop(); } catch { }
            }
            // The movement component's own toggle runs first, then the agents are set directly in
            // case it does not reach them all.
            movement!.SetAgentEnabled(enabled);

            var touched = 0;
            try
            {
                // Reads the movement component's agent field directly; a throw here only skips
                // this step.
                var agent = movement._agent;
                if (agent != null)
                {
                    agent.enabled = enabled;
                    touched++;
                }
            }
            catch
            {
                // The sweep below still covers the body's agents.
            }
            try
            {
                var body = contact!.gameObject;
                // The true argument includes inactive children as well as the body itself, so
                // agents on disabled parts are switched too.
                var agents = body.GetComponentsInChildren<NavMeshAgent>(true);
                if (agents != null)
                {
                    foreach (var agent in agents)
                    {
                        if (agent == null) continue;
                        agent.enabled = enabled;
                        touched++;
                    }
                }
            }
            catch
            {
            }
            // touched counts assignments, so the movement's own agent can be counted twice if the
            // child sweep also finds it.
            reason = enabled ? $"agent enabled ({touched} components)." : $"agent disabled ({touched} components).";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur HQ agent step failed ({exception.GetType().Name}).");
            reason = $"the HQ agent step threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Holding sets the gravity multiplier to 0 so the body does not fall while placed; releasing
    /// sets it back to 1.
    /// </summary>
    Chapter3ArthurMutationStatus IChapter3ArthurHqBody.TrySetPhysicsHeld(bool held, out string reason)
    {
        reason = "the HQ physics step did not run.";
        var resolution = TryResolveHqMovement(out _, out var movement, out reason);
        if (resolution != Chapter3ArthurMutationStatus.Succeeded)
        {
            return resolution;
        }
        try
        {
            movement!.SetGravityMultiplier(held ? 0f : 1f);
            reason = held ? "gravity held at zero." : "gravity restored to one.";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur HQ physics step failed ({exception.GetType().Name}).");
            reason = $"the HQ physics step threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Writes position and yaw straight to the body's transform; pitch and roll are always zero.
    /// </summary>
    Chapter3ArthurMutationStatus IChapter3ArthurHqBody.TrySetTransform(
        (float X, float Y, float Z) position, float yawDegrees, out string reason)
    {
        reason = "the HQ transform step did not run.";
        var resolution = TryResolveHqContact(out _, out var body, out reason);
        if (resolution != Chapter3ArthurMutationStatus.Succeeded)
        {
            return resolution;
        }
        try
        {
            // No navmesh snap or spawn check; the position is taken exactly as given.
            body!.transform.position = new Vector3(position.X, position.Y, position.Z);
            body.transform.rotation = Quaternion.Euler(0f, yawDegrees, 0f);
            reason = "transform set directly.";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur HQ transform step failed ({exception.GetType().Name}).");
            reason = $"the HQ transform step threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Forces visibility through the native component; a missing component is Unavailable, not a
    /// throw.
    /// </summary>
    Chapter3ArthurMutationStatus IChapter3ArthurHqBody.TrySetVisible(bool visible, out string reason)
    {
        reason = "the HQ visibility step did not run.";
        var resolution = TryResolveHqContact(out _, out var body, out reason);
        if (resolution != Chapter3ArthurMutationStatus.Succeeded)
        {
            return resolution;
        }
        try
        {
            // The second argument true is the same one passed by the park and come paths.
            var native = body!.GetComponent<Il2CppScheduleOne.NPCs.NPC>();
            if (native == null)
            {
                reason = "Arthur has no native NPC.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            native.SetVisible(visible, true);
            reason = visible ? "visible forced true." : "visible forced false.";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur HQ visibility step failed ({exception.GetType().Name}).");
            reason = $"the HQ visibility step threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    // Direct Transform.rotation about Y towards the player.
    Chapter3ArthurMutationStatus IChapter3ArthurHqBody.TryFacePlayerDirect(out string reason)
    {
        reason = "the HQ face step did not run.";
        var resolution = TryResolveHqContact(out _, out var body, out reason);
        if (resolution != Chapter3ArthurMutationStatus.Succeeded)
        {
            return resolution;
        }
        try
        {
            var player = S1API.Entities.Player.Local;
            if (player == null)
            {
                reason = "the local player was not available.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            // Measured from the body's transform, so it works right after TrySetTransform, without
            // waiting for movement to update.
            var hqFacingPosition = body!.transform.position;
            var playerPosition = player.Position;
            Vector3 toPlayer = playerPosition - hqFacingPosition;
            toPlayer.y = 0f;
            // Under 1 mm apart on the ground plane there is no direction to face, so the step
            // reports success without turning.
            if (toPlayer.sqrMagnitude < 1e-6f)
            {
                reason = "at the player's feet; no turn needed.";
                return Chapter3ArthurMutationStatus.Succeeded;
            }
            // Atan2(x, z) gives a yaw of 0 along +Z and 90 along +X, which matches Unity's Euler
            // Y: a player 5 m toward +X gives yaw 90.
            var yaw = MathF.Atan2(toPlayer.x, toPlayer.z) * Mathf.Rad2Deg;
            body.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            reason = $"faced the player directly (yaw {yaw:0}).";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur HQ face step failed ({exception.GetType().Name}).");
            reason = $"the HQ face step threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Reads back the body's world position and whether any navmesh agent on it is enabled, so the
    /// placer can check its work.
    /// </summary>
    Chapter3ArthurMutationStatus IChapter3ArthurHqBody.TryReadPlacement(
        out (float X, float Y, float Z) position, out bool agentEnabled, out string reason)
    {
        position = (0f, 0f, 0f);
        // agentEnabled defaults to true when the body cannot be resolved; once resolved, a body
        // with no agents reads false.
        agentEnabled = true;
        reason = "the HQ read-back did not run.";
        var resolution = TryResolveHqContact(out _, out var body, out reason);
        if (resolution != Chapter3ArthurMutationStatus.Succeeded)
        {
            return resolution;
        }
        try
        {
            var raw = body!.transform.position;
            position = (raw.x, raw.y, raw.z);

            // Enabled if any agent component on the body is enabled.
            var count = 0;
            var enabled = false;
            // Inactive children are included, matching the sweep in TrySetAgentEnabled.
            var agents = body.GetComponentsInChildren<NavMeshAgent>(true);
            if (agents != null)
            {
                foreach (var agent in agents)
                {
                    if (agent == null) continue;
                    count++;
                    if (agent.enabled) { enabled = true; }
                }
            }
            // A single enabled agent among several makes the whole body count as enabled.
            agentEnabled = enabled;
            reason = count == 1 ? "1 agent component read." : $"{count} agent components read.";
            return Chapter3ArthurMutationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"OC-132 Arthur HQ read-back failed ({exception.GetType().Name}).");
            reason = $"the HQ read-back threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    /// <summary>
    /// Shared first step of every HQ body step: disposal check, then contact, then body, each
    /// lookup in its own try so a throw reads as missing.
    /// </summary>
    private Chapter3ArthurMutationStatus TryResolveHqContact(out S1API.Entities.NPC? contact, out GameObject? body, out string reason)
    {
        contact = null;
        body = null;
        reason = "the HQ resolve did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        // A throwing lookup is treated the same as an unregistered NPC.
        try { contact = S1API.Entities.NPC.Get("oc_chapter3_arthur"); } catch { contact = null; }
        if (contact == null)
        {
            reason = "no Arthur resolved to that id.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        try { body = contact.gameObject; } catch { body = null; }
        if (body == null)
        {
            reason = "Arthur has no game object.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        reason = "resolved.";
        return Chapter3ArthurMutationStatus.Succeeded;
    }

    /// <summary>
    /// Like TryResolveHqContact, but also requires the native NPC component's movement, which the
    /// agent and gravity steps need.
    /// </summary>
    private Chapter3ArthurMutationStatus TryResolveHqMovement(out S1API.Entities.NPC? contact, out Il2CppScheduleOne.NPCs.NPCMovement? movement, out string reason)
    {
        movement = null;
        var resolution = TryResolveHqContact(out contact, out var body, out reason);
        if (resolution != Chapter3ArthurMutationStatus.Succeeded)
        {
            return resolution;
        }
        // Taken from the native component on the body, not from the S1API wrapper's Movement.
        try { movement = body!.GetComponent<Il2CppScheduleOne.NPCs.NPC>()?.Movement; } catch { movement = null; }
        if (movement == null)
        {
            reason = "Arthur has no native movement.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        reason = "resolved.";
        return Chapter3ArthurMutationStatus.Succeeded;
    }

    // Removes every spawned registration past the first one.
    public Chapter3ArthurMutationStatus TryDedupeArthur(out string reason)
    {
        // Needs host authority. It keeps the first spawned registration in NPC.All order, removes
        // the other spawned ones and leaves pending ones alone.
        reason = "the Arthur dedupe did not run.";
        if (_disposed)
        {
            reason = "the Arthur runtime is disposed.";
            return Chapter3ArthurMutationStatus.Unavailable;
        }
        // Authority is checked before NPC.All is touched, because the cleanup removes entries from
        // that list.
        if (!HasAuthority)
        {
            reason = "the Arthur runtime has no host authority.";
            return Chapter3ArthurMutationStatus.Rejected;
        }
        try
        {
            var all = S1API.Entities.NPC.All;
            if (all == null)
            {
                reason = "NPC.All was not available.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }
            // ToArray takes a snapshot, so removing duplicates from All inside the loop below does
            // not disturb the iteration.
            var matches = all
                .Where(npc => npc != null && string.Equals(npc.ID, "oc_chapter3_arthur", StringComparison.Ordinal))
                .ToArray();
            // Zero or one registration is already the wanted state and counts as success.
            if (matches.Length <= 1)
            {
                reason = matches.Length == 0
                    ? "no registration found; nothing to dedupe."
                    : "already exactly one registration.";
                return Chapter3ArthurMutationStatus.Succeeded;
            }

            // Keep the live, network-spawned body.
            var spawned = matches.Where(IsLiveAndSpawned).ToArray();
            // With nothing spawned there is no body known to be live to keep, so the method
            // refuses.
            if (spawned.Length == 0)
            {
                // All pending: touch nothing.
                reason = $"{matches.Length} registrations, none spawned yet; leaving them untouched.";
                return Chapter3ArthurMutationStatus.Rejected;
            }

            var removed = 0;
            // Skip(1) keeps the first spawned match. For example, 4 matches with 3 spawned removes
            // 2 and leaves 1 pending.
            foreach (var duplicate in spawned.Skip(1))
            {
                try
                {
                    duplicate.Movement?.Stop();
                    var body = duplicate.gameObject;
                    if (body != null)
                    {
                        body.SetActive(false);
                        // Deactivating first hides the body at once; Unity's Destroy only takes
                        // effect at the end of the frame.
                        UnityEngine.Object.Destroy(body);
                    }
                    // The registration leaves All even though the S1API wrapper object itself is
                    // not otherwise disposed.
                    all.Remove(duplicate);
                    removed++;
                }
                catch (Exception exception)
                {
                    _warn($"OC-130 Arthur dedupe failed on one duplicate ({exception.GetType().Name}).");
                }
            }

            var stillPending = matches.Length - spawned.Length;
            // A duplicate whose removal threw leaves removed short, and the result is Ambiguous.
            if (removed != spawned.Length - 1)
            {
                reason = $"kept 1 spawned of {matches.Length} registrations, removed {removed}.";
                return Chapter3ArthurMutationStatus.Ambiguous;
            }
            // With the 4/3 example this reads "kept 1 spawned of 4 registrations, removed 2, 1
            // still pending." and returns Ambiguous, because a pending duplicate may still spawn.
            reason = stillPending == 0
                ? $"kept 1 of {matches.Length} registrations, removed {removed}."
                : $"kept 1 spawned of {matches.Length} registrations, removed {removed}, {stillPending} still pending.";
            return stillPending == 0
                ? Chapter3ArthurMutationStatus.Succeeded
                : Chapter3ArthurMutationStatus.Ambiguous;
        }
        catch (Exception exception)
        {
            _warn($"OC-130 Arthur dedupe failed ({exception.GetType().Name}).");
            reason = $"the Arthur dedupe threw {exception.GetType().Name}: {exception.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }

    // FishNet's spawn flag on the body's network object.
    private static bool IsSpawned(GameObject body)
    {
        try
        {
            var networkObject = body.GetComponent<Il2CppFishNet.Object.NetworkObject>();
            // No network object, or one not yet spawned, both read as not spawned, as does any
            // exception.
            return networkObject != null && networkObject.IsSpawned;
        }
        catch
        {
            return false;
        }
    }

    // True when the registration has a live body that is network-spawned.
    private static bool IsLiveAndSpawned(S1API.Entities.NPC npc)
    {
        try
        {
            // The cast to object forces a plain reference null check, bypassing any == overload on
            // the NPC type.
            if ((object)npc == null)
            {
                return false;
            }
            var body = npc.gameObject;
            return body != null && IsSpawned(body);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only sets the flag; every Try method and PollArthurImpact check it and return Unavailable,
    /// Rejected or false without touching the game.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
    }

    /// <summary>
    /// NaN marks an unreadable health instead of a number that could pass for a real value.
    /// </summary>
    private static float ReadHealth(S1API.Entities.NPC contact)
    {
        try { return contact.CurrentHealth; } catch { return float.NaN; }
    }

    /// <summary>
    /// Answers whether a point lies within 80 m and 60 degrees of the player's ground-plane facing.
    /// Every case that cannot be judged answers true.
    /// </summary>
    private static bool ReadInPlayerView(S1API.Entities.Player player, Vector3 position)
    {
        try
        {
            var playerTransform = player.Transform;
            if (playerTransform == null)
            {
                // With no transform there is no facing to test, so the point counts as seen.
                return true;
            }
            var forward = playerTransform.forward;
            forward.y = 0f;
            // Looking straight up or down leaves no usable horizontal facing, and the point again
            // counts as seen.
            if (forward.sqrMagnitude < 1e-6f)
            {
                return true;
            }
            Vector3 toTarget = position - player.Position;
            toTarget.y = 0f;
            var distance = toTarget.magnitude;
            // The range check comes first, so anything beyond 80 m is out of view whatever its
            // angle.
            if (distance > ViewMaxMetres)
            {
                return false;
            }
            // Point-blank: a player standing on Arthur is looking AT him by any honest reading.
            if (distance < 0.5f)
            {
                return true;
            }
            // With facing +Z, a target at (10, 0, 10) is 45 degrees off and in view; one at (10,
            // 0, 0) is 90 degrees off and out of view.
            return Vector3.Angle(forward, toTarget) <= ViewConeHalfAngleDegrees;
        }
        catch
        {
            // Any exception also reads as seen.
            return true;
        }
    }

    // The top of the HQ interior's "Floor" primitive, or the HQ spot's Y when it cannot be read.
    private static float FloorTopY()
    {
        try
        {
            // The first primitive named "Floor" in the interior definition; any other primitives
            // are ignored.
            var floor = OrganizedCrime.Model.SyndicateHqInteriorDefinition.Primitives
                .FirstOrDefault(primitive => primitive != null && primitive.Name == "Floor");
            if (floor != null)
            {
                // A primitive's position is its centre, so half its height is added: centre Y 0.1
                // with scale Y 0.2 gives a top at 0.2.
                return floor.Position.Y + (floor.Scale.Y / 2f);
            }
        }
        catch
        {
        }
        // Reached when no Floor primitive exists or reading it throws.
        return Chapter3ArthurHqSpot.Local.Y;
    }

    /// <summary>
    /// Counts every registration with exactly this id, so a value above 1 shows duplicates; a
    /// missing list or an exception gives 0.
    /// </summary>
    private static int CountRegistrations()
    {
        try
        {
            var all = S1API.Entities.NPC.All;
            // Ordinal comparison, so an id that differs only in letter case is not counted.
            return all == null
                ? 0
                : all.Count(npc => npc != null && string.Equals(npc.ID, "oc_chapter3_arthur", StringComparison.Ordinal));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Tries three lookups in order, and any one that finds an avatar object counts as resolved.
    /// Each lookup swallows its own exception so a later one still runs.
    /// </summary>
    private static bool TryResolveAvatarObject(string path)
    {
        // A blank path is unresolved without trying any lookup.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // An accessory prefab with an avatar-object equivalent.
        try
        {
            // Resources.Load resolves paths relative to a Resources folder and returns null when
            // nothing is found there.
            var prefab = Resources.Load<GameObject>(path);
            if (prefab != null
                && prefab.GetComponent<Il2CppScheduleOne.AvatarFramework.Accessory>()?.AvatarObjectEquivalent != null)
            {
                return true;
            }
        }
        catch
        {
        }

        // An avatar layer with an avatar-object equivalent.
        try
        {
            // Only reached when the prefab lookup found nothing or threw.
            if (Resources.Load<Il2CppScheduleOne.AvatarFramework.AvatarLayer>(path)?.AvatarObjectEquivalent != null)
            {
                return true;
            }
        }
        catch
        {
        }

        // The catalog, by the full path and then by its last segment.
        try
        {
            // The catalog is asked for the full path first.
            if (Il2CppScheduleOne.Avatar.AvatarObjectLibrary.TryGetAvatarObjectById(path, out var byId))
            {
                return true;
            }
            // Then for the last segment: "a/b/c" gives "c". A path with no slash gives index -1 +
            // 1 = 0, so the full path is simply asked again.
            return Il2CppScheduleOne.Avatar.AvatarObjectLibrary
                .TryGetAvatarObjectById(path.Substring(path.LastIndexOf('/') + 1), out byId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Samples 12 points, 30 degrees apart, on each radius around the player, snaps each to the
    /// navmesh, and marks whether it lies behind the player's ground-plane facing.
    /// </summary>
    private static List<Chapter3ArthurCandidate> EvaluateRingCandidates(
        Vector3 playerPosition,
        Vector3 playerForward,
        float[] radii)
    {
        var candidates = new List<Chapter3ArthurCandidate>();

        // The facing is flattened; if it is nearly vertical (squared length under 0.001), world +Z
        // is used so the behind test still has a direction.
        var facing = new Vector3(playerForward.x, 0f, playerForward.z);
        if (facing.sqrMagnitude < 1e-3f)
        {
            facing = Vector3.forward;
        }
        facing.Normalize();

        foreach (var radius in radii)
        {
            for (var sector = 0; sector < 12; sector++)
            {
                // Sector k sits at k × 30 degrees measured from world +X, independent of where the
                // player faces.
                var angle = sector * (Mathf.PI / 6f);
                var ringOffset = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                var candidatePoint = playerPosition + ringOffset;
                // Behind means the offset points against the facing. Facing +Z, sectors 7 to 11
                // (210 to 330 degrees, negative Z) are behind and sectors 1 to 5 are ahead.
                var behind = Vector3.Dot(ringOffset, -facing) > 0f;

                // Sectors whose point has no navmesh within 1.5 m add no candidate.
                if (!NavMesh.SamplePosition(candidatePoint, out var navMeshHit, NavMeshSampleRadius, NavMesh.AllAreas))
                {
                    continue;
                }

                // The snapped point can differ from the ring point by up to 1.5 m, so
                // DistanceToPlayer is measured from it in 3D and need not equal the radius.
                var samplePoint = navMeshHit.position;
                candidates.Add(new Chapter3ArthurCandidate(
                    Point: (samplePoint.x, samplePoint.y, samplePoint.z),
                    DistanceToPlayer: Vector3.Distance(samplePoint, playerPosition),
                    BehindPlayer: behind,
                    Reachable: true));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Position key to two decimals, used by the come and leave loops to exclude candidates that
    /// were already tried.
    /// </summary>
    private static string Describe(Chapter3ArthurCandidate candidate)
        => $"{candidate.Point.X:0.00},{candidate.Point.Y:0.00},{candidate.Point.Z:0.00}";

    /// <summary>
    /// Null becomes empty, and longer text keeps only its first maxLength characters, with no
    /// ellipsis added.
    /// </summary>
    private static string Truncate(string? text, int maxLength = MaxWarnMessageLength)
    {
        text ??= string.Empty;
        return text.Length <= maxLength ? text : text.Substring(0, maxLength);
    }
}
