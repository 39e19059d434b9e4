/*
 * Runs a host-side state machine for Chapter 3 sweeps: commands queued by Queue are consumed by
 * the next PollLocked call, which reads fresh input through the wired delegate and moves the
 * shared context state's sweep from none to pending, warned, active and back to none. Each change
 * goes through SetSweep, which replaces the state record and bumps its revision. Until Wire
 * supplies a reader, Read reports a non-host input, so polling and status do nothing useful.
 * Profile turns an active sweep into a patrol profile for a given time and coverage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Chapter3Phase = OrganizedCrime.Model.Chapter3Phase;
using Chapter3State = OrganizedCrime.Model.Chapter3State;
using Chapter3Sweep = OrganizedCrime.Model.Chapter3Sweep;
using LocalPressureTier = OrganizedCrime.Model.LocalPressureTier;

namespace OrganizedCrime.Runtime.Chapter3;

/// <summary>
/// A null field means the value is unknown; polling waits rather than guessing when tier or
/// protection is null.
/// </summary>
internal sealed record Chapter3SweepInput(bool IsHost, double? Minutes, LocalPressureTier? Tier, bool? Protected);

internal sealed class Chapter3SweepFeature
{
    /// <summary>
    /// Time is counted in game minutes: a day is 1440, a week 10080, and mornings fall 360 minutes
    /// into each day.
    /// </summary>
    internal const double DayMinutes = 1440d, WeekMinutes = 10080d, MorningMinutes = 360d;
    internal const string WarningText = "A sweep is coming tomorrow. I've kept it small.";
    internal const int OrdinaryFoot = 1, OrdinaryVehicle = 1, ProtectedFoot = 1;
    private readonly Chapter3FeatureContext _ctx; private Func<Chapter3SweepInput> _read;
    /// <summary>
    /// _command holds at most one pending start or end and is cleared by the next poll whether or
    /// not it took effect, while _skipCap stays set until a sweep actually starts or the feature is
    /// reset or suspended.
    /// </summary>
    private IRelease1NativePresentation _presentation; private string _command; private bool _skipCap, _suspended;
    internal Chapter3SweepFeature(Chapter3FeatureContext context) => _ctx = context;
    internal void Wire(Func<Chapter3SweepInput> read, IRelease1NativePresentation presentation) { _read = read; _presentation = presentation; }
    internal void ResetTransient() { _command = null; _skipCap = false; _suspended = false; }
    internal void Suspend() { _suspended = true; _command = null; _skipCap = false; }
    /// <summary>
    /// A missing reader, a null result or a throwing reader all fall back to a non-host input with
    /// everything unknown.
    /// </summary>
    private Chapter3SweepInput Read() { try { return _read?.Invoke() ?? new(false, null, null, null); } catch { return new(false, null, null, null); } }
    internal Chapter3QaResult Queue(string command)
    {
        if (_suspended || _ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State?.Phase != Chapter3Phase.Active || !Read().IsHost)
            return new(false, "sweep refused: active host Chapter 3 required.");
        if (command != "start" && command != "end" && command != "skipcap") return new(false, "Usage: oc_ch3 sweep start | end | skipcap | status");
        // A later start or end replaces an earlier one that no poll has consumed yet.
        if (command == "skipcap") _skipCap = true; else _command = command;
        return new(true, $"sweep {command} queued for the next host poll; safety and warning checks still apply.");
    }
    internal IReadOnlyList<string> Status(Chapter3State state)
    {
        var input = Read(); if (!input.IsHost) return new[]{"sweep status: host only, live service required."};
        // Cooldown is "0" with no previous start and "unknown" without current minutes; for
        // example, last start 1000 and now 5000 give 1000 + 10080 − 5000 = 6080.
        Chapter3Sweep sweep = state?.Sweep; string remaining = state?.LastSweepStartMinutes is { } last ? input.Minutes is { } now ? Math.Max(0d, last + WeekMinutes - now).ToString(CultureInfo.InvariantCulture) : "unknown" : "0";
        return new[]{$"sweep inputs: minutes={input.Minutes}, tier={input.Tier}, protection={input.Protected?.ToString() ?? "unknown"}, suspended={_suspended}.",
            sweep is null ? "sweep: none." : $"sweep {sweep.Id}: {(sweep.ActiveStartMinutes is null ? "pending" : "active")}, target={sweep.TargetCode}, size={(sweep.Small ? "small (1 foot)" : "ordinary (1 foot + 1 vehicle)")}, planned={sweep.PlannedStartMinutes}, warning={sweep.WarningMinutes}, start={sweep.ActiveStartMinutes}, end={sweep.ActiveEndMinutes}.",
            $"sweep cooldown minutes={remaining}, last start={state?.LastSweepStartMinutes}, cap skip={_skipCap}, queued={_command ?? "none"}."};
    }
    internal void PollLocked()
    {
        if (_suspended || _ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State?.Phase != Chapter3Phase.Active) return;
        // The command is taken before the time checks, so a start queued while minutes are invalid
        // is lost.
        var input = Read(); if (!input.IsHost) return; var command = _command; _command = null;
        if (command == "end") { SetSweep(null); return; }
        if (input.Minutes is not { } now || !Chapter3Sweep.ValidMinutes(now)) return;
        var sweep = _ctx.State.Sweep;
        // An active sweep ignores tier: it ends only at its end time or, if ordinary, once
        // protection turns true.
        if (sweep?.ActiveStartMinutes is { } activeStart) { if (now >= sweep.ActiveEndMinutes || (!sweep.Small && input.Protected == true)) SetSweep(null); return; }
        // A known non-critical tier drops any pending sweep; an unknown tier only waits.
        if (input.Tier is { } tier && tier != LocalPressureTier.Critical) { SetSweep(null); return; }
        if (input.Tier != LocalPressureTier.Critical || input.Protected is null) return;
        if (sweep is null)
        {
            if (string.IsNullOrWhiteSpace(_ctx.State.CheckpointTargetCode)) return;
            var planned = command == "start" ? now : NextMorning(now);
            // Unless skipcap is set, a plan inside a week of the last start is refused; a start at
            // 1000 blocks plans before 11080.
            if (!Chapter3Sweep.ValidMinutes(planned) || !_skipCap && _ctx.State.LastSweepStartMinutes is { } last && planned < last + WeekMinutes) return;
            // The id combines the revision this change will produce with the round-trip text of
            // the current minute.
            sweep = new($"sweep-{_ctx.State.Revision + 1L}-{now.ToString("R", CultureInfo.InvariantCulture)}", _ctx.State.CheckpointTargetCode, planned, input.Protected.Value, null, null, null, null);
            SetSweep(sweep);
        }
        // A pending ordinary sweep becomes small once protection appears, and its start moves to
        // the next morning.
        if (!sweep.Small && input.Protected == true)
        {
            sweep = sweep with { Small = true, PlannedStartMinutes = NextMorning(now) };
            SetSweep(sweep);
        }
        if (command == "start" && !sweep.Small && input.Protected == false && (_skipCap || _ctx.State.LastSweepStartMinutes is not { } lastStart || now >= lastStart + WeekMinutes))
        {
            sweep = sweep with { PlannedStartMinutes = now };
            SetSweep(sweep);
        }
        if (sweep.Small && sweep.WarningReceipt is null)
        {
            // A failed delivery leaves the sweep unwarned, so the next poll tries again before
            // anything can start.
            if (!TryDeliverWarning()) return;
            // A warning at 1000 gives 1000 + 1440 = 2440, whose morning at or after is 3240.
            sweep = sweep with { WarningReceipt = _ctx.State.PlayerId + ":" + sweep.Id + ":warning", WarningMinutes = now, PlannedStartMinutes = MorningAtOrAfter(now + DayMinutes) };
            SetSweep(sweep);
        }
        if (now < sweep.PlannedStartMinutes) return;
        // A sweep not started within a day of its planned time is dropped rather than started
        // late.
        if (now >= sweep.PlannedStartMinutes + DayMinutes) { SetSweep(null); return; }
        if (!_skipCap && _ctx.State.LastSweepStartMinutes is { } recent && now < recent + WeekMinutes) return;
        // Passing the start makes SetSweep record it as the new cooldown anchor.
        SetSweep(sweep with { ActiveStartMinutes = now, ActiveEndMinutes = now + DayMinutes }, now);
        _skipCap = false;
    }
    private bool TryDeliverWarning()
    {
        try { return _presentation?.TryEnsureContact() == Release1NativePresentationStatus.Succeeded && _presentation.TrySendMessage(WarningText) == Release1NativePresentationStatus.Succeeded; } catch { return false; }
    }
    private void SetSweep(Chapter3Sweep sweep, double? start = null)
    {
        // Value-equal sweeps with no start to record are skipped, so repeated polls do not bump
        // the revision.
        if (_ctx.State is null || Equals(_ctx.State.Sweep, sweep) && start is null) return;
        sweep?.Validate();
        _ctx.State = _ctx.State with { Sweep = sweep, LastSweepStartMinutes = start ?? _ctx.State.LastSweepStartMinutes, Revision = _ctx.State.Revision + 1L };
    }
    /// <summary>
    /// Strictly after now: 100 gives 360, and 360 gives 1800.
    /// </summary>
    internal static double NextMorning(double now) => (Math.Floor((now - MorningMinutes) / DayMinutes) + 1d) * DayMinutes + MorningMinutes;
    /// <summary>
    /// At or after now: 360 stays 360, and 1900 gives 3240.
    /// </summary>
    private static double MorningAtOrAfter(double now) => Math.Ceiling((now - MorningMinutes) / DayMinutes) * DayMinutes + MorningMinutes;
    internal static Chapter3PatrolProfile Profile(Chapter3State state, double? minutes, bool? covered)
    {
        // Only a sweep active at the given minute yields a profile, and an ordinary sweep yields
        // none where coverage is true; unknown coverage also yields none.
        var sweep = state?.Sweep; if (sweep?.ActiveStartMinutes is not { } start || minutes is not { } now || !Chapter3Sweep.ValidMinutes(now) || now < start || now >= sweep.ActiveEndMinutes || covered is not { } value || !sweep.Small && value) return null;
        return new(sweep.Small ? "sweep-small" : "sweep", sweep.Small ? OrdinaryFoot : OrdinaryFoot, sweep.Small ? 0 : OrdinaryVehicle, true);
    }
}
