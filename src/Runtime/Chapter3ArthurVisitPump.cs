using System;
using System.Collections.Generic;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Chapter III's whole Arthur estate for one play visit, as a pure state machine that owns no presence adapter and
/// no Unity type: every read, move, present publication and park goes through the injected seam.
/// </summary>
/// <remarks>State machine and what each state means for the external observer:
/// <code>
///   Parked   -- not around
///   Coming   -- the visit began: walking to the player, facing them on arrival
///   Arrived  -- with the player
///   Leaving  -- walking away, parked once far enough, out of view or out of time
///   AtHq     -- held at the HQ spot while the player is inside the HQ
/// </code>
/// </remarks>
public sealed class Chapter3ArthurVisitPump
{
    /// <summary>
    /// Paces the post-load reconcile reads: at most one read attempt per second while the reconcile
    /// bound is open.
    /// </summary>
    public const float RetryIntervalSeconds = 1f;
    /// <summary>
    /// The whole post-load reconcile bound: if he has not spawned within 90 seconds of
    /// BeginAfterLoad, the check gives up and leaves him untouched.
    /// </summary>
    public const float MaxSeconds = 90f;
    /// <summary>
    /// Leave walk budget: once 30 seconds pass after BeginLeave he is parked wherever he stands,
    /// whether or not a read succeeded.
    /// </summary>
    public const float LeaveSeconds = 30f;
    /// <summary>
    /// Come walk budget: after 30 seconds he is stopped and made to face the player where he is,
    /// and that counts as arrived.
    /// </summary>
    public const float ComeSeconds = 30f;
    public const float ArrivedMetres = 2.5f;
    /// <summary>
    /// Leaving parks him at this distance or more; the out-of-view check can park him sooner.
    /// </summary>
    public const float LeaveParkMetres = 25f;
    /// <summary>
    /// Distance and stopped-walk checks wait this long after a walk is issued, so a walker still
    /// standing on the first tick is not taken as arrived or stalled.
    /// </summary>
    public const float WalkGraceSeconds = 1f;
    /// <summary>
    /// Re-issues per walk; each of BeginCome, BeginLeave, BeginAfterLoad and ParkAfterBeating
    /// refills it, so a stuck walk costs at most two extra orders.
    /// </summary>
    public const int MaxWalkResumes = 2;
    public const float HqAttemptIntervalSeconds = 1f;
    // A health drop larger than this between two readings counts as a hit.
    public const float AttackDropHealth = 1f;

    /// <summary>
    /// Seconds a scripted attack incident stays open after the last drop. Inside the window further drops are the
    /// same incident; a drop after the window opens a new one.
    /// </summary>
    public const float AttackIncidentSeconds = 10f;

    /// <summary>
    /// Caps the length of a status line so one oversized read cannot balloon the scenario record.
    /// </summary>
    private const int MaxDetailLength = 160;

    /// <summary>
    /// Injected clock, so every deadline and gate can be driven from outside without a game frame.
    /// </summary>
    private readonly Func<float> _realtimeSinceStartup;

    public Chapter3ArthurVisitPump(Func<float> realtimeSinceStartup)
    {
        _realtimeSinceStartup = realtimeSinceStartup ?? throw new ArgumentNullException(nameof(realtimeSinceStartup));
        _retryGate = new Core.Scheduling.IntervalGate(RetryIntervalSeconds);
        _hqAttemptGate = new Core.Scheduling.IntervalGate(HqAttemptIntervalSeconds);
        // The maintain gate runs four times a second, faster than the attempt gate, because it
        // re-asserts a placement that is already holding.
        _hqMaintainGate = new Core.Scheduling.IntervalGate(Chapter3ArthurHqSpot.MaintainIntervalSeconds);
    }

    public Chapter3ArthurVisitState State { get; private set; } = Chapter3ArthurVisitState.Parked;

    /// <summary>
    /// Supplies "is the player inside the Chapter 3 HQ now and is the chapter active"; <see langword="null"/> when
    /// nothing was supplied, in which case the HQ is never wanted unless forced.
    /// </summary>
    public IChapter3HqPresence? HqPresence { get; set; }

    /// <summary>
    /// The play override consulted before the real presence reads.
    /// </summary>
    public Chapter3ArthurHqForce HqForce { get; set; }

    private bool _reconcilePending;
    private bool _failureReported;
    private bool _verifyDone;
    private bool _preSpawnMoveLogged;
    /// <summary>
    /// Absolute time on the injected clock; see MaxSeconds.
    /// </summary>
    private float _deadline;
    private readonly Core.Scheduling.IntervalGate _retryGate;

    private float _leaveDeadline;
    private float _comeDeadline;

    /// <summary>
    /// Start of the current come or leave walk, used only for the WalkGraceSeconds window.
    /// </summary>
    private float _walkIssuedAt;
    private int _resumesLeft = MaxWalkResumes;

    private readonly Core.Scheduling.IntervalGate _hqAttemptGate;
    private readonly Core.Scheduling.IntervalGate _hqMaintainGate;
    /// <summary>
    /// Set once a placement fails while he is AtHq, so the "interior gone" line is reported once
    /// and the next success reports a rebuild.
    /// </summary>
    private bool _hqInteriorAbsent;

    /// <summary>
    /// NaN means no health reading has been seen yet; the first real reading becomes both the
    /// baseline and the last sample.
    /// </summary>
    private float _attackBaseline = float.NaN;
    private float _attackLastHealth = float.NaN;
    private float _attackLastDropAt;
    private bool _attackIncidentOpen;

    /// <summary>
    /// Opens the post-load reconcile bound without touching him: the duplicate/park check is performed only once he
    /// has actually been constructed and spawned.
    /// </summary>
    public void BeginAfterLoad()
    {
        State = Chapter3ArthurVisitState.Parked;
        var now = _realtimeSinceStartup();
        _reconcilePending = true;
        _failureReported = false;
        _verifyDone = false;
        _preSpawnMoveLogged = false;
        _deadline = now + MaxSeconds;
        // The retry gate opens one interval from now, so the first reconcile read happens a full
        // interval after the load rather than at once; the HQ gates open at once.
        _retryGate.Reset(now + RetryIntervalSeconds);
        _resumesLeft = MaxWalkResumes;
        _hqAttemptGate.Reset(now);
        _hqMaintainGate.Reset(now);
        _hqInteriorAbsent = false;
        _attackBaseline = float.NaN;
        _attackLastHealth = float.NaN;
        _attackIncidentOpen = false;
    }

    /// <summary>Starts the walk to the player when he is parked or at the HQ.</summary>
    /// <returns><see langword="true"/> when this call began a new visit.</returns>
    public bool BeginCome()
    {
        // Coming, Arrived and Leaving refuse a second start, so a repeated call cannot reset the
        // deadlines or the resume budget of a live walk.
        if (State != Chapter3ArthurVisitState.Parked && State != Chapter3ArthurVisitState.AtHq)
        {
            return false;
        }

        // From AtHq the come walk works the same as from the parked place.
        State = Chapter3ArthurVisitState.Coming;
        var now = _realtimeSinceStartup();
        _walkIssuedAt = now;
        _comeDeadline = now + ComeSeconds;
        _resumesLeft = MaxWalkResumes;
        return true;
    }

    /// <summary>
    /// Walks him back out once the player has gone.
    /// </summary>
    public bool BeginLeave()
    {
        // Only a running visit can be turned around; from Parked or AtHq this returns false and
        // nothing changes.
        if (State != Chapter3ArthurVisitState.Coming && State != Chapter3ArthurVisitState.Arrived)
        {
            return false;
        }

        State = Chapter3ArthurVisitState.Leaving;
        var now = _realtimeSinceStartup();
        _walkIssuedAt = now;
        _leaveDeadline = now + LeaveSeconds;
        _resumesLeft = MaxWalkResumes;
        return true;
    }

    /// <summary>
    /// Closes a started visit whose scripted beat ended without a clean walk out, retiring the state machine to
    /// Parked and forgetting the attack tracking.
    /// </summary>
    public void ParkAfterBeating()
    {
        State = Chapter3ArthurVisitState.Parked;
        _resumesLeft = MaxWalkResumes;
        _attackBaseline = float.NaN;
        _attackLastHealth = float.NaN;
        _attackIncidentOpen = false;
    }

    /// <summary>
    /// Called when the scene the reconcile bound watches is torn down before it resolved. Disarms the pending check and
    /// nothing else.
    /// </summary>
    public void CancelLoadReconcile()
    {
        // State, deadlines and the failure flag are left as they are; the next BeginAfterLoad
        // resets them.
        _reconcilePending = false;
    }

    /// <returns>
    /// What happened this pump when something observable happened; <see langword="null"/> for ticks with nothing to
    /// report.
    /// </returns>
    public Chapter3ArthurVisitStep? Pump(IChapter3ArthurWorld world)
    {
        // Without authority nothing is read or moved, and no timers advance except the clock
        // itself.
        if (world == null || !world.HasAuthority)
        {
            return null;
        }

        // While the reconcile is pending it takes the whole pump: no visit, HQ or impact logic
        // runs until he has spawned or the bound expires.
        if (_reconcilePending)
        {
            return PumpReconcile(world);
        }

        // The HQ show is wanted only while the chapter's own HQ zone holds the player. It is judged fresh each
        // pump rather than cached, so walking in releases him into the HQ and walking out brings him back out.
        var wantHq = WantHq();

        if (State is Chapter3ArthurVisitState.Coming or Chapter3ArthurVisitState.Arrived or Chapter3ArthurVisitState.Leaving)
        {
            if (wantHq)
            {
                return PumpEndVisitForHq(world);
            }

            return State switch
            {
                Chapter3ArthurVisitState.Coming => PumpComing(world),
                Chapter3ArthurVisitState.Arrived => PumpArrived(world),
                _ => PumpLeaving(world),
            };
        }

        // Leaving the HQ parks him even if the park call fails; the state is set before the world
        // call.
        if (State == Chapter3ArthurVisitState.AtHq)
        {
            if (!wantHq)
            {
                State = Chapter3ArthurVisitState.Parked;
                var parked = world.TryParkArthur(out var parkDetail);
                return new Chapter3ArthurVisitStep(
                    Chapter3ArthurVisitOutcome.Parked,
                    new[] { $"left the HQ spot; park {parked}: {parkDetail}" });
            }

            return PumpAtHq(world);
        }

        if (wantHq)
        {
            return PumpParkedWantHq(world);
        }

        // Parked and not wanted at the HQ: the impact signal is still polled, presumably so a
        // stale impact cannot be read as fresh when a visit begins.
        world.PollArthurImpact();
        return null;
    }

    private Chapter3ArthurVisitStep? PumpReconcile(IChapter3ArthurWorld world)
    {
        var now = _realtimeSinceStartup();
        // The deadline is checked before the retry gate, so expiry is reported on the first pump
        // after 90 seconds even between gated reads.
        if (now >= _deadline)
        {
            _reconcilePending = false;
            return new Chapter3ArthurVisitStep(
                Chapter3ArthurVisitOutcome.BoundExpired,
                new[]
                {
                    $"gave up after {MaxSeconds} seconds; Arthur never spawned, left untouched.",
                });
        }

        if (!_retryGate.TryPass(now))
        {
            return null;
        }

        var status = TryRead(world, out var snapshot);
        // A failed read and a missing contact share the once-per-load report, so at most one
        // failure line appears however long the bound runs.
        if (status != Chapter3ArthurReadStatus.Ready || snapshot == null)
        {
            return ReportFailureOnce($"the Arthur read status was {status}.");
        }
        if (!snapshot.Present)
        {
            return ReportFailureOnce("no Arthur contact constructed yet.");
        }

        var lines = new List<string>();

        // Appearance paths are verified once per load, on the first read that finds him present,
        // spawned or not.
        if (!_verifyDone)
        {
            _verifyDone = true;
            var verify = world.TryVerifyAppearancePaths(out var verifyDetail);
            lines.Add($"appearance paths {verify}: {verifyDetail}");
        }

        if (!snapshot.Spawned)
        {
            // Constructed but not spawned yet: move him out of sight on each retry, report the first move only, and
            // leave the reconcile pending until he spawns or the deadline above ends it.
            var preMove = world.TryMoveOutOfSight(out var preMoveDetail);
            if (!_preSpawnMoveLogged)
            {
                _preSpawnMoveLogged = true;
                lines.Add($"pre-spawn move {preMove}: {preMoveDetail}");
            }

            // After the first pre-spawn move this returns null, so later retries stay silent.
            return lines.Count == 0
                ? null
                : new Chapter3ArthurVisitStep(Chapter3ArthurVisitOutcome.SpawnPending, lines);
        }

        _reconcilePending = false;
        State = Chapter3ArthurVisitState.Parked;

        // More than one registered copy is deduplicated before the park, so the park acts on a
        // single contact.
        if (snapshot.RegisteredCount > 1)
        {
            var dedupe = world.TryDedupeArthur(out var dedupeDetail);
            lines.Add($"dedupe {dedupe}: {dedupeDetail}");
        }

        var parked = world.TryParkArthur(out var parkDetail);
        lines.Add($"park {parked}: {parkDetail}");
        return new Chapter3ArthurVisitStep(Chapter3ArthurVisitOutcome.Parked, lines);
    }

    /// <summary>
    /// One failure line per load, however many pumps hit it.
    /// </summary>
    private Chapter3ArthurVisitStep? ReportFailureOnce(string line)
    {
        if (_failureReported)
        {
            return null;
        }

        _failureReported = true;
        // Truncated to 160 characters, because the line embeds a status string from outside.
        return new Chapter3ArthurVisitStep(Chapter3ArthurVisitOutcome.ReadFailed, new[] { Truncate(line) });
    }

    private Chapter3ArthurVisitStep? PumpComing(IChapter3ArthurWorld world)
    {
        var now = _realtimeSinceStartup();

        var read = TryRead(world, out var snapshot);
        // An unreadable or absent contact makes this tick a no-op; the come deadline is still only
        // checked on a good read.
        if (read != Chapter3ArthurReadStatus.Ready || snapshot == null || !snapshot.Present || !snapshot.Spawned)
        {
            return null;
        }

        // Attack is checked before the grace window so a hit on the first second of the walk is
        // still reported.
        var attack = CheckAttacked(snapshot, "visit", now, world.PollArthurImpact());
        if (attack != null)
        {
            return attack;
        }

        if (now < _walkIssuedAt + WalkGraceSeconds)
        {
            return null;
        }

        // Arrival by distance takes priority over the deadline: if he is within 2.5 m on the
        // expiring tick, it is reported as a normal arrival.
        if (snapshot.DistanceToPlayer <= ArrivedMetres)
        {
            State = Chapter3ArthurVisitState.Arrived;
            // Faced where he is, not where he was commanded to: the whole point is that he stops and holds a face.
            var face = world.TryFacePlayer(out var faceDetail);
            return new Chapter3ArthurVisitStep(
                Chapter3ArthurVisitOutcome.Arrived,
                new[] { $"arrived {snapshot.DistanceToPlayer:0.0} m from the player; face {face}: {faceDetail}" });
        }

        if (now >= _comeDeadline)
        {
            State = Chapter3ArthurVisitState.Arrived;
            var face = world.TryFacePlayer(out var faceDetail);
            return new Chapter3ArthurVisitStep(
                Chapter3ArthurVisitOutcome.Arrived,
                new[]
                {
                    $"come bound expired after {ComeSeconds} seconds; stopped and faced the player where he is " +
                    $"({snapshot.DistanceToPlayer:0.0} m); face {face}: {faceDetail}",
                });
        }

        // Stopped before reaching the player: re-issue the walk while the budget lasts.
        if (!snapshot.Moving && _resumesLeft > 0)
        {
            _resumesLeft--;
            var resume = world.TryResumeWalk(out var resumeDetail);
            return new Chapter3ArthurVisitStep(
                Chapter3ArthurVisitOutcome.WalkReissued,
                new[] { $"stopped {snapshot.DistanceToPlayer:0.0} m out; walk re-issue {resume}: {resumeDetail} ({_resumesLeft} left)" });
        }

        return null;
    }

    private Chapter3ArthurVisitStep? PumpArrived(IChapter3ArthurWorld world)
    {
        var read = TryRead(world, out var snapshot);
        if (read != Chapter3ArthurReadStatus.Ready || snapshot == null || !snapshot.Present || !snapshot.Spawned)
        {
            return null;
        }

        var now = _realtimeSinceStartup();
        // Arrived has no timeout of its own; it ends only through BeginLeave, the HQ, or
        // ParkAfterBeating.
        return CheckAttacked(snapshot, "visit", now, world.PollArthurImpact());
    }

    private Chapter3ArthurVisitStep? PumpLeaving(IChapter3ArthurWorld world)
    {
        var now = _realtimeSinceStartup();

        var read = TryRead(world, out var snapshot);
        // Distance and view checks need a good sample, but the leave deadline below does not, so
        // an unreadable contact is still parked after 30 seconds.
        var sampled = read == Chapter3ArthurReadStatus.Ready && snapshot != null && snapshot.Present && snapshot.Spawned;

        if (sampled)
        {
            var attack = CheckAttacked(snapshot!, "visit", now, world.PollArthurImpact());
            if (attack != null)
            {
                return attack;
            }

            if (now < _walkIssuedAt + WalkGraceSeconds)
            {
                return null;
            }

            if (snapshot!.DistanceToPlayer >= LeaveParkMetres)
            {
                State = Chapter3ArthurVisitState.Parked;
                var parked = world.TryParkArthur(out var detail);
                return new Chapter3ArthurVisitStep(
                    Chapter3ArthurVisitOutcome.Parked,
                    new[] { $"reached {snapshot.DistanceToPlayer:0.0} m from the player; park {parked}: {detail}" });
            }

            // Out of view parks him even when he is still closer than 25 m.
            if (!snapshot.InPlayerView)
            {
                State = Chapter3ArthurVisitState.Parked;
                var parked = world.TryParkArthur(out var detail);
                return new Chapter3ArthurVisitStep(
                    Chapter3ArthurVisitOutcome.Parked,
                    new[] { $"out of the player's view; park {parked}: {detail}" });
            }
        }

        if (now >= _leaveDeadline)
        {
            State = Chapter3ArthurVisitState.Parked;
            var parked = world.TryParkArthur(out var detail);
            return new Chapter3ArthurVisitStep(
                Chapter3ArthurVisitOutcome.Parked,
                new[] { $"leave bound expired; park {parked}: {detail}" });
        }

        // The grace check is repeated here because the deadline branch sits between it and the
        // sampled block.
        if (sampled && now >= _walkIssuedAt + WalkGraceSeconds && !snapshot!.Moving && _resumesLeft > 0)
        {
            _resumesLeft--;
            var resume = world.TryResumeWalk(out var resumeDetail);
            return new Chapter3ArthurVisitStep(
                Chapter3ArthurVisitOutcome.WalkReissued,
                new[] { $"stopped {snapshot.DistanceToPlayer:0.0} m out; walk re-issue {resume}: {resumeDetail} ({_resumesLeft} left)" });
        }

        return null;
    }

    /// <summary>
    /// The player walked in while he was visiting: he is parked and placed at the HQ spot. If the placement fails he
    /// stays parked and the HQ attempt is retried after its interval.
    /// </summary>
    private Chapter3ArthurVisitStep PumpEndVisitForHq(IChapter3ArthurWorld world)
    {
        // He is parked first, so if the HQ placement fails he is left parked, not mid-walk.
        var parked = world.TryParkArthur(out var parkDetail);
        var placed = world.TryPlaceAtHq(out var placeDetail);

        if (placed == Chapter3ArthurMutationStatus.Succeeded)
        {
            State = Chapter3ArthurVisitState.AtHq;
            _hqInteriorAbsent = false;
            // The maintain gate is pushed a quarter second ahead, so the first re-assert does not
            // come on the very next pump.
            _hqMaintainGate.Reset(_realtimeSinceStartup() + Chapter3ArthurHqSpot.MaintainIntervalSeconds);
            return new Chapter3ArthurVisitStep(
                Chapter3ArthurVisitOutcome.HqPlaced,
                new[] { $"visit ended: the player entered the HQ; park {parked}: {parkDetail}; place {placed}: {placeDetail}" });
        }

        State = Chapter3ArthurVisitState.Parked;
        // A failed placement waits a full attempt interval before PumpParkedWantHq tries again.
        _hqAttemptGate.Reset(_realtimeSinceStartup() + HqAttemptIntervalSeconds);
        return new Chapter3ArthurVisitStep(
            Chapter3ArthurVisitOutcome.Parked,
            new[] { $"visit ended: the player entered the HQ; park {parked}: {parkDetail}; HQ place {placed}: {placeDetail}" });
    }

    private Chapter3ArthurVisitStep? PumpParkedWantHq(IChapter3ArthurWorld world)
    {
        var now = _realtimeSinceStartup();
        if (!_hqAttemptGate.TryPass(now))
        {
            return null;
        }

        var read = TryRead(world, out var snapshot);
        if (read != Chapter3ArthurReadStatus.Ready || snapshot == null || !snapshot.Present || !snapshot.Spawned)
        {
            // Not constructed/spawned yet: try again next gate. Nothing is reset, so this is not a permanent miss.
            return null;
        }

        var placed = world.TryPlaceAtHq(out var detail);
        if (placed != Chapter3ArthurMutationStatus.Succeeded)
        {
            // Not placeable yet: keep trying here, where the 1 s gate bounds the cost.
            return null;
        }

        State = Chapter3ArthurVisitState.AtHq;
        _hqInteriorAbsent = false;
        _hqMaintainGate.Reset(now + Chapter3ArthurHqSpot.MaintainIntervalSeconds);
        return new Chapter3ArthurVisitStep(
            Chapter3ArthurVisitOutcome.HqPlaced,
            new[] { "placed at the HQ spot: " + detail });
    }

    /// <summary>
    /// The HQ arrangement holds: re-asserted on the maintain gate so a wander or a framework move cannot leave
    /// him standing in the middle of a room.
    /// </summary>
    private Chapter3ArthurVisitStep? PumpAtHq(IChapter3ArthurWorld world)
    {
        var now = _realtimeSinceStartup();
        if (!_hqMaintainGate.TryPass(now))
        {
            return null;
        }

        var read = TryRead(world, out var snapshot);
        // A failed read changes nothing; only a good read that shows no contact parks him.
        if (read != Chapter3ArthurReadStatus.Ready || snapshot == null)
        {
            return null;
        }

        // A destroyed or despawned contact is parked rather than left claiming a presence that is no longer there.
        if (!snapshot.Present || !snapshot.Spawned)
        {
            State = Chapter3ArthurVisitState.Parked;
            var parked = world.TryParkArthur(out var parkDetail);
            return new Chapter3ArthurVisitStep(
                Chapter3ArthurVisitOutcome.Parked,
                new[] { $"lost the HQ contact; park {parked}: {parkDetail}" });
        }

        var attack = CheckAttacked(snapshot, "HQ", now, world.PollArthurImpact());
        if (attack != null)
        {
            return attack;
        }

        // A failed re-placement keeps the AtHq state; he is held where he is until the interior is
        // back.
        if (world.TryPlaceAtHq(out var detail) == Chapter3ArthurMutationStatus.Succeeded)
        {
            Chapter3ArthurVisitStep? rebuilt = null;
            if (_hqInteriorAbsent)
            {
                _hqInteriorAbsent = false;
                rebuilt = new Chapter3ArthurVisitStep(
                    Chapter3ArthurVisitOutcome.HqPlaced,
                    new[] { "re-placed after the interior rebuild: " + detail });
            }

            // He keeps facing the player while he is in the room with them and close enough to be the thing they
            // are looking at; across the room he keeps the spot the door set.
            if (PlayerInside() && snapshot.DistanceToPlayer <= Chapter3ArthurHqSpot.FaceRangeMetres)
            {
                world.TryFacePlayerAtHq(out _);
            }

            return rebuilt;
        }

        if (_hqInteriorAbsent)
        {
            return null;
        }

        _hqInteriorAbsent = true;
        return new Chapter3ArthurVisitStep(
            Chapter3ArthurVisitOutcome.HqPlaced,
            new[] { "the HQ interior is gone; holding position (" + detail + ")" });
    }

    /// <summary>
    /// Reports an attack once per incident, from either the native impact signal or a health drop. Tracks the
    /// highest health seen as the baseline; recovering to it closes the incident, and so does the incident window
    /// running out without a fresh drop, so a later attack is reported too.
    /// </summary>
    private Chapter3ArthurVisitStep? CheckAttacked(
        Chapter3ArthurSnapshot snapshot,
        string context,
        float now,
        bool impactObserved)
    {
        // A NaN health reading is skipped entirely and leaves all tracking as it was.
        if (float.IsNaN(snapshot.Health))
        {
            return null;
        }

        if (float.IsNaN(_attackBaseline))
        {
            // First reading is the baseline; every reading from here on becomes the sample the next one is
            // compared against.
            _attackBaseline = snapshot.Health;
            _attackLastHealth = snapshot.Health;
            return null;
        }

        // A native impact opens an incident unless one is already open.
        if (impactObserved)
        {
            // An impact refreshes the window and the last sample even inside an open incident, so
            // ongoing hits keep one incident alive.
            _attackLastDropAt = now;
            _attackLastHealth = snapshot.Health;
            if (_attackIncidentOpen)
            {
                return null;
            }

            _attackIncidentOpen = true;
            return new Chapter3ArthurVisitStep(
                Chapter3ArthurVisitOutcome.Attacked,
                new[]
                {
                    "Chapter 3 Arthur was attacked (" + context + ").",
                    "Chapter 3 Arthur native reaction suppressed (ImpactReceived).",
                });
        }

        // Compared with the last sample, not the baseline: for example last 100, now 98.5 is a
        // hit, but now 99.5 is not.
        if (snapshot.Health < _attackLastHealth - AttackDropHealth)
        {
            _attackLastDropAt = now;
            _attackLastHealth = snapshot.Health;
            if (_attackIncidentOpen)
            {
                // A further drop inside a live incident is the same attack; it only extends the open window.
                return null;
            }

            _attackIncidentOpen = true;
            return new Chapter3ArthurVisitStep(
                Chapter3ArthurVisitOutcome.Attacked,
                new[] { "Chapter 3 Arthur was attacked (" + context + ")." });
        }

        // Small drops of 1 or less, and rises, update the last sample; only rises lift the
        // baseline.
        _attackLastHealth = snapshot.Health;
        if (snapshot.Health > _attackBaseline)
        {
            _attackBaseline = snapshot.Health;
        }

        // Back at or above the peak closes the incident at once, whatever the window.
        if (snapshot.Health >= _attackBaseline)
        {
            _attackIncidentOpen = false;
            return null;
        }

        // Wounded and recovering: running out of the incident window without a fresh drop closes the incident and
        // discards the peak, so the next drop is reported as a second, separate attack.
        if (_attackIncidentOpen && now - _attackLastDropAt >= AttackIncidentSeconds)
        {
            _attackIncidentOpen = false;
            // Lowering the baseline to the current health means a later recovery to this level
            // already closes any new incident.
            _attackBaseline = snapshot.Health;
        }

        return null;
    }

    /// <summary>
    /// Whether Arthur should be waiting in the HQ: wanted when the chapter is active and the player is inside the HQ,
    /// or forced on or off by the override.
    /// </summary>
    private bool WantHq()
    {
        // The override wins over the presence reads; neither On nor Off ever calls HqPresence.
        if (HqForce == Chapter3ArthurHqForce.On)
        {
            return true;
        }

        if (HqForce == Chapter3ArthurHqForce.Off)
        {
            return false;
        }

        // A throwing presence read counts as not wanted, so a fault cannot pull him into the HQ.
        try
        {
            return HqPresence != null && HqPresence.ChapterActive && HqPresence.PlayerInsideHq;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Whether the player is inside the HQ, for the room-length face.</summary>
    private bool PlayerInside()
    {
        if (HqForce == Chapter3ArthurHqForce.On)
        {
            return true;
        }

        if (HqForce == Chapter3ArthurHqForce.Off)
        {
            return false;
        }

        try
        {
            return HqPresence != null && HqPresence.PlayerInsideHq;
        }
        catch
        {
            return false;
        }
    }

    private static Chapter3ArthurReadStatus TryRead(
        IChapter3ArthurWorld world,
        out Chapter3ArthurSnapshot? snapshot)
    {
        // A throwing world read is turned into Faulted, so every caller sees a status instead of
        // an exception.
        try
        {
            var read = world.TryReadArthur(out var value);
            snapshot = value;
            return read;
        }
        catch
        {
            snapshot = null;
            return Chapter3ArthurReadStatus.Faulted;
        }
    }

    private static string Truncate(string text)
    {
        // A null line becomes empty so the length check cannot throw.
        if (text == null)
        {
            text = string.Empty;
        }

        return text.Length <= MaxDetailLength ? text : text.Substring(0, MaxDetailLength);
    }
}
