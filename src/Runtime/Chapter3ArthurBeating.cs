using System;

namespace OrganizedCrime.Runtime;

// Chapter 3's beating: Arthur is defied and the player is punished. The sequence runs one stage per Tick:
//
//   Lock       invincibility on, movement and items held, then the starting health is read
//   Line       Arthur faces the player and says his line
//   Punches    four punch animations, the camera jolted on each, health stepped down a quarter at a time
//              from the read start toward 25% of max (never below where the player stood)
//   FadeOut    the fade out covers the move
//   Move       out of the HQ the world's way if the player is inside, then the move to the wake spot
//   Park       Arthur parked when asked for, then the fade back in
//   Bill       the hospital bill is opened
//   Unlock     the control holds are released
//   Record     the beating is recorded
//   Nell       Nell's text is queued
//
// A failure before the move aborts and unlocks; a failure after it finishes the beating with a fault.
public sealed class Chapter3ArthurBeating
{
    public const int PunchCount = 4;
    public const float PunchIntervalSeconds = 1.1f;
    public const float LineSeconds = 2f;
    public const float FadeSeconds = 0.7f;

    // The bruise floor: fraction of max health the four punches may drag the player down to, and never below
    // where the player already was.
    public const float HealthFloorFraction = 0.25f;

    // Hard ceiling on one beating, measured from its start.
    public const float TimeoutSeconds = 30f;

    private enum Chapter3BeatingStage
    {
        Lock,
        Line,
        Punches,
        FadeOut,
        Move,
        Park,
        Bill,
        Unlock,
        Record,
        Nell,
        Done,
        Aborted,

        // A failure after the move: the beating was finished with a fade in, the record and Nell's text.
        Faulted,
    }

    private delegate bool TryBeatingStep(out string reason);

    private readonly IChapter3BeatingWorld _world;
    private readonly IChapter3ArthurWorld _arthur;
    private readonly IChapter3BeatingHq _hq;
    private readonly Action<string> _log;
    private readonly Action _record;
    private readonly Action _noteNell;
    private readonly Action _parkArthur;
    private readonly float _startedAt;

    // The visit state observed at the start; a change other than Coming to Arrived before the move aborts.
    private Chapter3ArthurVisitState _pumpAtStart;

    private Chapter3BeatingStage _stage;
    private float _stageDueAt;
    private int _punchesDone;
    private float _startHealth;
    private float _maxHealth;
    private bool _moved;
    private bool _terminalLogged;

    public Chapter3ArthurBeating(
        IChapter3BeatingWorld world,
        IChapter3ArthurWorld arthur,
        IChapter3BeatingHq hq,
        Chapter3BeatingKind kind,
        bool parkArthur,
        Chapter3ArthurVisitState pumpAtStart,
        float startedAt,
        Action<string> log,
        Action record,
        Action noteNell,
        Action parkArthurAction)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _arthur = arthur ?? throw new ArgumentNullException(nameof(arthur));
        _hq = hq ?? throw new ArgumentNullException(nameof(hq));
        Kind = kind;
        ParkArthur = parkArthur;
        _pumpAtStart = pumpAtStart;
        _startedAt = startedAt;
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _record = record ?? throw new ArgumentNullException(nameof(record));
        _noteNell = noteNell ?? throw new ArgumentNullException(nameof(noteNell));
        _parkArthur = parkArthurAction ?? throw new ArgumentNullException(nameof(parkArthurAction));
        _stage = Chapter3BeatingStage.Lock;
        _stageDueAt = startedAt;
    }

    public Chapter3BeatingKind Kind { get; }
    public bool ParkArthur { get; }
    public bool IsDone => _stage is Chapter3BeatingStage.Done or Chapter3BeatingStage.Aborted or Chapter3BeatingStage.Faulted;
    public bool CompletedOk => _stage == Chapter3BeatingStage.Done;

    public void Tick(float now, Chapter3ArthurVisitState pumpState)
    {
        if (IsDone)
            return;

        // The second test skips the timeout when the clock reads earlier than the start, so a
        // clock that jumps backwards never aborts on time alone.
        if (now - _startedAt > TimeoutSeconds && now >= _startedAt)
        {
            Abort("timed out after " + TimeoutSeconds.ToString("0") + " s.");
            return;
        }

        // Before the move, only a visit that went from Coming to Arrived may change state; anything else aborts.
        if (!_moved && pumpState != _pumpAtStart)
        {
            bool resolvedTrip = _pumpAtStart == Chapter3ArthurVisitState.Coming
                && pumpState == Chapter3ArthurVisitState.Arrived;

            if (!resolvedTrip)
            {
                Abort("the pump left " + _pumpAtStart + " for " + pumpState + " mid-beating.");
                return;
            }

            // The resolved state becomes the new baseline, so a later step from Arrived to
            // anything else still aborts before the move.
            _pumpAtStart = pumpState;
        }

        // A clock reading earlier than the start runs the stage at once instead of waiting,
        // matching the timeout check above.
        if (now < _stageDueAt && now >= _startedAt)
            return;

        try
        {
            TickStage(now);
        }
        catch (Exception exception)
        {
            Abort("threw " + exception.GetType().Name + ".");
        }
    }

    // Aborts the beating from outside, the same way a failed stage does.
    public void AbortOutside(string reason) => Abort(reason);

    // Marks the beating aborted and releases the control holds, whatever stage it reached.
    public void AbortForUnload(string reason)
    {
        if (IsDone)
            return;

        // Unlike Abort, this never finishes with a fault, even after the move. Record and Nell's
        // text are skipped.
        _stage = Chapter3BeatingStage.Aborted;

        // Only the first terminal reason is logged.
        if (!_terminalLogged)
        {
            _terminalLogged = true;
            _log("Chapter 3 Arthur beating aborted: " + reason);
        }

        UnlockBestEffort();
    }

    private void TickStage(float now)
    {
        switch (_stage)
        {
            case Chapter3BeatingStage.Lock:
            {
                if (!Guarded(_world.TryLock, out string lockReason))
                {
                    Abort("the lock failed: " + lockReason);
                    return;
                }

                if (!GuardedHealth(out float health, out float maxHealth, out string healthReason))
                {
                    Abort("the health read failed: " + healthReason);
                    return;
                }

                if (maxHealth <= 0f || health <= 0f)
                {
                    Abort("the player is not up for a beating.");
                    return;
                }

                _startHealth = health;
                _maxHealth = maxHealth;
                _log("Chapter 3 Arthur beating: locked (invincible, movement and items held) at "
                    + health.ToString("0") + " / " + maxHealth.ToString("0") + " health.");
                Advance(Chapter3BeatingStage.Line, now);
                return;
            }

            case Chapter3BeatingStage.Line:
            {
                var faceResult = ParkArthur
                    ? _arthur.TryFacePlayer(out string faceReason)
                    : _arthur.TryFacePlayerAtHq(out faceReason);

                // The Arthur calls report success as their result type's default value; any other
                // value is a failure.
                if (faceResult != default)
                {
                    Abort("the face failed: " + faceReason);
                    return;
                }

                string line = Kind == Chapter3BeatingKind.Scheduled
                    ? "I said I wouldn't be polite."
                    : "Wrong fucking move.";

                if (_arthur.TrySayArthur(line, out string sayReason) != default)
                {
                    Abort("the line failed: " + sayReason);
                    return;
                }

                _log("Chapter 3 Arthur beating: Arthur says \"" + line + "\"");
                // This sets the stage directly rather than through Advance, so the first punch
                // waits LineSeconds for the line to play.
                _stage = Chapter3BeatingStage.Punches;
                _stageDueAt = now + LineSeconds;
                return;
            }

            case Chapter3BeatingStage.Punches:
            {
                ThrowPunch(now);
                return;
            }

            case Chapter3BeatingStage.FadeOut:
            {
                if (!Guarded(_world.TryFadeOut, out string fadeReason))
                {
                    Abort("the fade out failed: " + fadeReason);
                    return;
                }

                // The move waits FadeSeconds so the fade out covers it.
                Advance(Chapter3BeatingStage.Move, now + FadeSeconds);
                return;
            }

            case Chapter3BeatingStage.Move:
            {
                // A throwing inside check reads as outside, so the move still runs without an exit
                // attempt.
                if (ReadHqInside())
                {
                    if (!Guarded(_hq.TryExit, out string exitReason))
                    {
                        Abort("the HQ exit failed: " + exitReason);
                        return;
                    }

                    _log("Chapter 3 Arthur beating: left the HQ through its own exit.");
                }

                if (!GuardedMove(out System.ValueTuple<float, float, float> wokeAt, out string propertyCode, out string moveReason))
                {
                    Abort("the move failed: " + moveReason);
                    return;
                }

                _log("Chapter 3 Arthur beating: woke at ("
                    + wokeAt.Item1.ToString("0.0") + ", " + wokeAt.Item2.ToString("0.0") + ", "
                    + wokeAt.Item3.ToString("0.0") + ") (" + propertyCode + ").");
                // This is set only after the move reports success, which makes it the point where
                // aborts stop unlocking and start finishing with a fault.
                _moved = true;
                Advance(Chapter3BeatingStage.Park, now);
                return;
            }

            case Chapter3BeatingStage.Park:
            {
                if (ParkArthur)
                {
                    // This is unguarded. If it throws, Tick's catch turns the throw into a fault
                    // because the move already happened.
                    _parkArthur();
                    _log("Chapter 3 Arthur beating: Arthur parked.");
                }
                else
                {
                    _log("Chapter 3 Arthur beating: no park; the pump owns Arthur at the HQ.");
                }

                if (!Guarded(_world.TryFadeIn, out string fadeReason))
                {
                    Abort("the fade in failed: " + fadeReason);
                    return;
                }

                // The bill waits FadeSeconds so the fade in finishes first.
                Advance(Chapter3BeatingStage.Bill, now + FadeSeconds);
                return;
            }

            case Chapter3BeatingStage.Bill:
            {
                if (!Guarded(_world.TryOpenBill, out string billReason))
                {
                    Abort("the bill failed: " + billReason);
                    return;
                }

                _log("Chapter 3 Arthur beating: the hospital bill is open.");
                Advance(Chapter3BeatingStage.Unlock, now);
                return;
            }

            case Chapter3BeatingStage.Unlock:
            {
                if (!Guarded(_world.TryUnlock, out string unlockReason))
                {
                    Abort("the unlock failed: " + unlockReason);
                    return;
                }

                _log("Chapter 3 Arthur beating: unlocked, exactly as it was.");
                Advance(Chapter3BeatingStage.Record, now);
                return;
            }

            case Chapter3BeatingStage.Record:
            {
                _record();
                Advance(Chapter3BeatingStage.Nell, now);
                return;
            }

            case Chapter3BeatingStage.Nell:
            {
                _noteNell();
                _stage = Chapter3BeatingStage.Done;
                _log("Chapter 3 Arthur beating: complete; Nell's text is queued.");
                return;
            }
        }
    }

    private bool ThrowPunch(float now)
    {
        if (_arthur.TryPlayAnimationTrigger("Punch", out string animationReason) != default)
        {
            Abort("punch " + (_punchesDone + 1).ToString() + " animation failed: " + animationReason);
            return false;
        }

        if (!Guarded(_world.TryJoltCamera, out string joltReason))
        {
            Abort("punch " + (_punchesDone + 1).ToString() + " jolt failed: " + joltReason);
            return false;
        }

        float floor = _maxHealth * HealthFloorFraction;
        // Worked example at 80 of 100 max health: the floor is 25, so the four punches land at 66,
        // 52, 39 and 25 (each one a quarter of the 55-point gap). A player already at or below the
        // floor keeps the starting health.
        float target = _startHealth > floor
            ? System.Math.Max(floor, _startHealth - (_startHealth - floor) * (_punchesDone + 1) / PunchCount)
            : _startHealth;

        if (!GuardedSetHealth(target, out string healthReason))
        {
            Abort("punch " + (_punchesDone + 1).ToString() + " health set failed: " + healthReason);
            return false;
        }

        _punchesDone++;
        _log("Chapter 3 Arthur beating: punch " + _punchesDone.ToString() + "/" + PunchCount.ToString()
            + " lands at " + target.ToString("0") + " health.");

        if (_punchesDone >= PunchCount)
        {
            Advance(Chapter3BeatingStage.FadeOut, now);
        }
        else
        {
            // The rest of the punches are spaced PunchIntervalSeconds apart; after the fourth, the
            // fade out runs on the next due tick.
            _stageDueAt = now + PunchIntervalSeconds;
        }

        return true;
    }

    private void Advance(Chapter3BeatingStage stage, float dueAt)
    {
        _stage = stage;
        _stageDueAt = dueAt;
    }

    // A failure before the move aborts and unlocks; a failure after the move finishes the beating instead
    // (unlock, fade in, record, Nell's text), so the player keeps the result of a move that already happened.
    private void Abort(string reason)
    {
        if (IsDone)
            return;

        // Once _moved is set, no failure path returns the beating to Aborted. Every later failure
        // ends in Faulted, which still records the beating and queues Nell's text.
        if (_moved)
        {
            FinishWithFault(reason);
            return;
        }

        _stage = Chapter3BeatingStage.Aborted;

        if (!_terminalLogged)
        {
            _terminalLogged = true;
            _log("Chapter 3 Arthur beating aborted: " + reason);
        }

        UnlockBestEffort();
    }

    private void FinishWithFault(string reason)
    {
        // The stage is set first so that IsDone holds, and a re-entrant Abort from any callback
        // below returns at once.
        _stage = Chapter3BeatingStage.Faulted;
        UnlockBestEffort();

        // Each finishing step has its own try so that one throwing step never skips the ones after
        // it.
        try
        {
            if (!_world.TryFadeIn(out string fadeReason))
            {
                _log("Chapter 3 Arthur beating fault fade-in failed: " + fadeReason);
            }
        }
        catch (Exception exception)
        {
            _log("Chapter 3 Arthur beating fault fade-in threw " + exception.GetType().Name + ".");
        }

        try
        {
            _record();
        }
        catch (Exception exception)
        {
            _log("Chapter 3 Arthur beating fault record threw " + exception.GetType().Name + ".");
        }

        try
        {
            _noteNell();
        }
        catch (Exception exception)
        {
            _log("Chapter 3 Arthur beating fault note threw " + exception.GetType().Name + ".");
        }

        _log("Chapter 3 Arthur beating finished with a fault after the wake: " + reason + "; recorded.");
    }

    // Best effort: a failed or thrown unlock is only logged.
    private void UnlockBestEffort()
    {
        try
        {
            if (!_world.TryUnlock(out string unlockReason))
            {
                _log("Chapter 3 Arthur beating abort unlock failed: " + unlockReason);
            }
        }
        catch (Exception exception)
        {
            _log("Chapter 3 Arthur beating abort unlock threw " + exception.GetType().Name + ".");
        }
    }

    // A thrown step becomes a failed step with the exception's type as its reason.
    private bool Guarded(TryBeatingStep step, out string reason)
    {
        // This reason is overwritten by the step's out value or by the catch, so it never reaches
        // a caller.
        reason = "the step did not run.";

        try
        {
            return step(out reason);
        }
        catch (Exception exception)
        {
            reason = "threw " + exception.GetType().Name + ".";
            return false;
        }
    }

    private bool GuardedHealth(out float health, out float maxHealth, out string reason)
    {
        health = 0f;
        maxHealth = 0f;
        reason = "the health read did not run.";

        try
        {
            return _world.TryReadHealth(out health, out maxHealth, out reason);
        }
        catch (Exception exception)
        {
            reason = "threw " + exception.GetType().Name + ".";
            return false;
        }
    }

    private bool GuardedSetHealth(float health, out string reason)
    {
        reason = "the health set did not run.";

        try
        {
            return _world.TrySetHealth(health, out reason);
        }
        catch (Exception exception)
        {
            reason = "threw " + exception.GetType().Name + ".";
            return false;
        }
    }

    private bool GuardedMove(out System.ValueTuple<float, float, float> wokeAt, out string propertyCode, out string reason)
    {
        wokeAt = new System.ValueTuple<float, float, float>(0f, 0f, 0f);
        propertyCode = string.Empty;
        reason = "the move did not run.";

        try
        {
            return _world.TryMoveToWake(out wokeAt, out propertyCode, out reason);
        }
        catch (Exception exception)
        {
            reason = "threw " + exception.GetType().Name + ".";
            return false;
        }
    }

    private bool ReadHqInside()
    {
        try
        {
            return _hq.PlayerInsideHq;
        }
        catch
        {
            return false;
        }
    }
}
