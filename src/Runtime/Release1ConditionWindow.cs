/*
 * Decides what the caller should do next with a timed condition window, given one observation of
 * the condition and the window's stored progress: open it, report it elapsed, record or clear a
 * breach, fail it after a grace period, or hold. Decide only reads its inputs and returns a
 * decision, so the caller keeps the progress and applies the result.
 */
using System;

namespace OrganizedCrime.Runtime;

public sealed record Release1ChiefQueuedEvent(
    Release1ChiefObservedEvent Kind,
    string PlayerId,
    Guid SessionEpoch,
    long LoadEpoch);

public sealed record Release1WindowProgress(
    double? OpenedAtGameMinutes,
    double? BreachSinceGameMinutes,
    bool Satisfied);

public sealed record Release1WindowProfile(
    double WindowGameMinutes,
    double GraceGameMinutes,
    Release1WindowHealPolicy HealPolicy);

public static class Release1ConditionWindow
{
    public static Release1WindowDecision Decide(
        Release1WindowObservation observation,
        Release1WindowProgress progress,
        double nowGameMinutes,
        Release1WindowProfile profile)
    {
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(profile);
        // A negative, NaN or infinite clock, or a window or grace that is not positive, returns
        // Hold instead of acting on bad times.
        if (!double.IsFinite(nowGameMinutes)
            || nowGameMinutes < 0
            || !double.IsFinite(profile.WindowGameMinutes)
            || profile.WindowGameMinutes <= 0
            || !double.IsFinite(profile.GraceGameMinutes)
            || profile.GraceGameMinutes <= 0)
        {
            return Release1WindowDecision.Hold;
        }

        switch (observation)
        {
            case Release1WindowObservation.Unknown:
                return Release1WindowDecision.Hold;
            case Release1WindowObservation.Clean:
                if (progress.OpenedAtGameMinutes is not double openedAt)
                    return Release1WindowDecision.OpenWindow;
                // Under the ClearBreach policy, a clean observation clears a pending breach before
                // the elapsed check runs.
                if (profile.HealPolicy == Release1WindowHealPolicy.ClearBreach
                    && progress.BreachSinceGameMinutes is not null)
                {
                    return Release1WindowDecision.ClearBreach;
                }
                if (!progress.Satisfied
                    && nowGameMinutes >= openedAt + profile.WindowGameMinutes)
                {
                    // For example, a window opened at 100 with length 30 that is still unsatisfied
                    // at 130 returns Elapsed.
                    return Release1WindowDecision.Elapsed;
                }
                return progress.BreachSinceGameMinutes is null
                    ? Release1WindowDecision.None
                    : Release1WindowDecision.ClearBreach;
            // Any observation other than Unknown or Clean counts as a breach, but it is ignored
            // before the window opens or after it is satisfied.
            default:
                if (progress.OpenedAtGameMinutes is null || progress.Satisfied)
                    return Release1WindowDecision.None;
                if (progress.BreachSinceGameMinutes is not double breachSince)
                    return Release1WindowDecision.RecordBreach;
                // For example, a breach recorded at 200 with grace 15 returns Hold until 215 and
                // Fail from then on.
                return nowGameMinutes >= breachSince + profile.GraceGameMinutes
                    ? Release1WindowDecision.Fail
                    : Release1WindowDecision.Hold;
        }
    }
}
