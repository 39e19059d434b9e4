/*
 * Keeps a host-side set of automatically owned patrol officers in line with a profile chosen from
 * each polled input. Poll reads the input, picks the profile and cap, and drops stale bindings. It
 * then takes at most one roster action per poll: a release, a request or a bind. ActionTaken then
 * holds further actions off for RetryPolls polls. Owned slots are recognised by the owner-key
 * prefix, and their duty is read back from the key. The save and load hooks suspend polling and
 * release all owned slots, and OnLoadComplete resets state and resumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Runtime.Chapter3;

using OrganizedCrime.Runtime.Police;

internal sealed class Chapter3PatrolService : IDisposable
{
    /// <summary>
    /// Request keys are this prefix plus duty, a colon and a serial, such as "patrol:auto:Foot:3",
    /// and ReadSlot recovers the duty from that shape.
    /// </summary>
    internal const string OwnerPrefix = "patrol:auto:";
    private static readonly Action<string> NoLog = _ => { };

    private readonly OcOfficerRosterService _roster;
    private readonly Func<Chapter3PatrolInput> _read;
    private readonly Action<string> _log;
    private readonly Action<string> _warn;
    /// <summary>
    /// Exception types already warned about, so each failing type warns once until OnLoadComplete
    /// clears the set.
    /// </summary>
    private readonly HashSet<Type> _readWarnings = new();
    /// <summary>
    /// Clone and position of each handle's last successful bind, used to skip rebinding the same
    /// clone to the same target.
    /// </summary>
    private readonly Dictionary<int, (string Clone, OcOfficerPosition Position)> _bound = new();
    private Chapter3PatrolProfile _profile = Chapter3PatrolRules.None;
    private int _checkpointDesired;
    private int _cap = Chapter3PatrolRules.OrdinaryCap;
    private bool _enabled = true;
    /// <summary>
    /// Counts host polls only, and an action is allowed once it reaches _nextAction.
    /// </summary>
    private long _poll;
    private long _nextAction;
    private int _serial;
    private bool _suspended;
    private bool _disposed;
    private string? _lastFailure;

    internal Chapter3PatrolService(
        OcOfficerRosterService roster,
        Func<Chapter3PatrolInput> read,
        Action<string>? log = null,
        Action<string>? warn = null)
    {
        _roster = roster ?? throw new ArgumentNullException(nameof(roster));
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _log = log ?? NoLog;
        _warn = warn ?? _log;
    }

    internal void Poll()
    {
        if (_disposed || _suspended) return;
        Chapter3PatrolInput input;
        // A failed read keeps the current duty, and the warn call is itself guarded so a throwing
        // sink cannot escape Poll.
        try { input = _read(); }
        catch (Exception exception)
        {
            if (_readWarnings.Add(exception.GetType()))
            {
                try
                {
                    _warn("OC automatic patrol input read failed (" + exception.GetType().FullName +
                        "); current duty retained. Warning once per exception type per load.");
                }
                catch { }
            }
            return;
        }
        if (!input.IsHost) return;
        // The counter advances before the Ready check, so the retry delay still runs out while
        // input is not ready.
        _poll++;
        if (!input.Ready) return;

        _profile = _enabled
            ? Chapter3PatrolRules.Select(input.Tier, input.Protected, input.Lockdown, input.Minutes, input.Surge)
            : Chapter3PatrolRules.None;
        _cap = input.Lockdown && !input.Protected ? Chapter3PatrolRules.LockdownCap : Chapter3PatrolRules.OrdinaryCap;
        _checkpointDesired = Math.Max(0, input.CheckpointDesired);
        _roster.SetPatrolCapacity(_cap);
        var snapshot = _roster.Snapshot();
        var own = snapshot.Where(IsOurs).ToArray();
        // Drops any binding whose handle is no longer among the owned slots.
        foreach (int handle in _bound.Keys.Where(h => !own.Any(s => s.Handle == h)).ToArray()) _bound.Remove(handle);

        int checkpointHeld = snapshot.Count(IsCheckpoint);
        // Counts every non-owned slot, checkpoints included, plus slots still awaiting removal.
        int otherHeld = snapshot.Count - own.Length + _roster.PendingRemovalCount;
        int checkpointShortfall = Math.Max(0, _checkpointDesired - checkpointHeld);
        // Room is kept for missing checkpoints, e.g. with cap 10, otherHeld 4, checkpoint desired
        // 3 and held 1, the shortfall is 2 and the target is min(Total, 4).
        int patrolTarget = Math.Min(
            _profile.Total,
            Math.Max(0, _cap - otherHeld - checkpointShortfall));

        var reads = own.Select(ReadSlot).ToArray();
        if (_poll < _nextAction) return;
        // A single unavailable or failed slot is released before anything else, and the poll ends
        // there.
        if (reads.FirstOrDefault(s => s.Unavailable || s.Slot.State == OcOfficerSlotState.Failed) is { } unavailable)
        {
            Release(unavailable.Slot.Handle); return;
        }

        // Held slots are always kept, while each other slot is kept only while under both the
        // overall target and its duty maximum, and the first excess slot is released.
        var kept = reads.Where(s => s.Held).ToList();
        foreach (var entry in reads.Where(s => !s.Held))
        {
            int max = entry.Duty == OcPatrolDuty.Foot ? _profile.Foot : _profile.Vehicle;
            if (kept.Count >= patrolTarget || kept.Count(s => s.Duty == entry.Duty) >= max)
            {
                Release(entry.Slot.Handle); return;
            }
            kept.Add(entry);
        }

        // Without a finite target, no request or bind is made.
        if (input.Target is not OcOfficerPosition target || !target.IsFinite) return;
        if (kept.Count < patrolTarget && _roster.OccupiedCount < _cap)
        {
            // Foot is filled up to its quota before vehicle is requested, and the serial keeps
            // each key distinct for this instance.
            var duty = kept.Count(s => s.Duty == OcPatrolDuty.Foot) < _profile.Foot ? OcPatrolDuty.Foot : OcPatrolDuty.Vehicle;
            // Only a non-Accepted status becomes a failure string, so an accepted request clears
            // _lastFailure.
            ActionTaken(_roster.TryRequest($"{OwnerPrefix}{duty}:{_serial++}", target, out _).ToString() is var result
                && result != nameof(OcOfficerRequestStatus.Accepted) ? result : null);
            return;
        }
        foreach (var entry in kept)
        {
            // At most one active, non-held slot is bound per poll, and slots already bound to the
            // same clone and target are skipped.
            if (entry.Held || entry.Slot.State != OcOfficerSlotState.Active) continue;
            if (_bound.TryGetValue(entry.Slot.Handle, out var liveBinding) &&
                liveBinding.Clone == entry.Slot.CloneId && liveBinding.Position == target) continue;
            var status = _roster.TryBindPatrol(entry.Slot.Handle, entry.Duty, target, out string detail);
            if (status == OcOfficerWorldStatus.Ok)
                _bound[entry.Slot.Handle] = (entry.Slot.CloneId, target);
            ActionTaken(status == OcOfficerWorldStatus.Ok ? null : $"{status}: {detail}");
            return;
        }
    }

    private SlotRead ReadSlot(OcOfficerSlotSnapshot slot)
    {
        // Any key without the vehicle prefix counts as foot.
        var duty = slot.OwnerKey.StartsWith($"{OwnerPrefix}{OcPatrolDuty.Vehicle}:", StringComparison.Ordinal)
            ? OcPatrolDuty.Vehicle : OcPatrolDuty.Foot;
        if (!slot.HasLiveClone) return new SlotRead(slot, duty, false, false, false);
        var status = _roster.TryReadPatrolState(slot.Handle, out var state);
        // An invalid handle marks the slot unavailable, so the next eligible poll releases it.
        if (status == OcOfficerWorldStatus.InvalidHandle) return new SlotRead(slot, duty, true, false, false);
        // Any other failed read treats the slot as held but not busy, which Status reports as
        // unknown-held.
        if (status != OcOfficerWorldStatus.Ok) return new SlotRead(slot, duty, false, true, false);
        return new SlotRead(slot, duty, state.Unavailable, !state.Unavailable && state.Busy, !state.Unavailable && state.Busy);
    }

    private void Release(int handle)
    {
        _roster.Release(handle);
        _bound.Remove(handle);
        ActionTaken(null);
    }

    private void ActionTaken(string? failure)
    {
        // Every action, successful or not, starts the RetryPolls delay.
        _nextAction = _poll + Chapter3PatrolRules.RetryPolls;
        // A failure is logged only when it differs from the previous one, so a repeating failure
        // logs once.
        if (failure is not null && failure != _lastFailure) _log("OC automatic patrol held: " + failure + ".");
        _lastFailure = failure;
    }

    internal bool IsHost => !_disposed && _read().IsHost;

    internal Chapter3QaResult SetAuto(bool enabled)
    {
        if (_disposed || !_read().IsHost) return new Chapter3QaResult(false,
            "patrol auto refused: host only, live service required.");
        // Only the flag changes here, and the profile is recomputed at the next eligible poll.
        _enabled = enabled;
        return new Chapter3QaResult(true,
            "patrol auto " + (enabled ? "on" : "off")
            + "; convergence runs at the next eligible host poll.");
    }

    internal IReadOnlyList<string> Status()
    {
        if (_disposed || !_read().IsHost) return new[] { "patrol status: host only, live service required." };
        var snapshot = _roster.Snapshot();
        var patrol = snapshot.Where(IsOurs).Select(ReadSlot).ToArray();
        var duties = _roster.PatrolDuties();
        // Counts busy officers across all patrol duties the roster reports, not only the slots
        // owned here.
        int responding = duties.Keys.Count(h => _roster.TryReadPatrolState(h, out var state) == OcOfficerWorldStatus.Ok && !state.Unavailable && state.Busy);
        int foot = duties.Values.Count(d => d == OcPatrolDuty.Foot), vehicle = duties.Values.Count(d => d == OcPatrolDuty.Vehicle);
        int occupied = _roster.OccupiedCount;
        // While occupancy exceeds the cap, the reported draining cap follows occupancy.
        int drainingCap = Math.Max(_cap, occupied);
        string drainingCeiling = occupied > _cap
            ? $" (draining: {occupied - _cap} over cap; {responding} responding officers keep their slots)"
            : string.Empty;
        return new[] {
            $"patrol auto={(_enabled ? "on" : "off")}, profile={_profile.Name}, cap={_cap}, occupied={occupied}, slots {occupied}/{_cap}{drainingCeiling}, draining cap={drainingCap}, busy-in-response={responding}, unknown-held={patrol.Count(s => s.Held && !s.Busy)}.",
            $"checkpoint desired={_checkpointDesired} actual={snapshot.Count(IsCheckpoint)}; foot desired={_profile.Foot} actual={foot}; vehicle desired={_profile.Vehicle} actual={vehicle}."
        };
    }

    private static bool IsOurs(OcOfficerSlotSnapshot slot) => slot.OwnerKey.StartsWith(OwnerPrefix, StringComparison.Ordinal);

    private static bool IsCheckpoint(OcOfficerSlotSnapshot slot) => slot.OwnerKey.StartsWith("checkpoint", StringComparison.Ordinal);

    internal void OnSaveStart()
    {
        if (_disposed) return;
        // Polling stays off until OnSaveComplete, so nothing is requested while the save runs.
        _suspended = true;
        ReleaseAll();
    }

    internal void OnSaveComplete()
    {
        if (!_disposed) _suspended = false;
    }

    internal void OnPreLoad()
    {
        if (_disposed) return;
        _suspended = true;
        ReleaseAll();
    }

    internal void OnLoadComplete()
    {
        if (_disposed) return;
        // Bindings, warnings and profile are reset because slots and clones from before the load
        // no longer match.
        _bound.Clear();
        _readWarnings.Clear();
        _profile = Chapter3PatrolRules.None;
        _suspended = false;
    }

    private void ReleaseAll()
    {
        // Only slots carrying the owner prefix are released, so checkpoint and other owners' slots
        // stay.
        foreach (var slot in _roster.Snapshot().Where(IsOurs)) _roster.Release(slot.Handle);
        _bound.Clear();
        _profile = Chapter3PatrolRules.None;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Releases happen before the disposed flag is set.
        ReleaseAll();
        _disposed = true;
    }

    /// <summary>
    /// Held means the officer is busy or its state could not be read, and Busy records only a
    /// confirmed busy state.
    /// </summary>
    private sealed record SlotRead(OcOfficerSlotSnapshot Slot, OcPatrolDuty Duty, bool Unavailable, bool Held, bool Busy);
}
