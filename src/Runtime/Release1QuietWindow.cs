/*
 * Feeds a quiet-census observation and saved keep-the-lights-off progress into the generic
 * Release1ConditionWindow, then maps its decision back onto Release1QuietDecision. The window runs
 * with the caller's duration, a fixed 60 game-minute breach grace and the HealBeforeElapse policy.
 */
using System;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

public static class Release1QuietWindow
{
    public const double BreachGraceGameMinutes = 60.0;

    public static Release1QuietDecision Decide(
        Release1QuietCensusObservation observation,
        Release1KeepTheLightsOffProgress progress,
        double nowGameMinutes,
        double windowDurationGameMinutes)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // The third Release1WindowProgress argument is always false here; the other two come
        // straight from saved progress.
        var decision = Release1ConditionWindow.Decide(
            Observe(observation),
            new Release1WindowProgress(
                progress.ClearConfirmedAtGameMinutes,
                progress.BreachSincePassGameMinutes,
                false),
            nowGameMinutes,
            new Release1WindowProfile(
                windowDurationGameMinutes,
                BreachGraceGameMinutes,
                Release1WindowHealPolicy.HealBeforeElapse));
        // A decision value not listed here, including undefined ones, becomes Hold.
        return decision switch
        {
            Release1WindowDecision.OpenWindow => Release1QuietDecision.ConfirmClear,
            Release1WindowDecision.ClearBreach => Release1QuietDecision.ClearBreach,
            Release1WindowDecision.RecordBreach => Release1QuietDecision.RecordBreach,
            Release1WindowDecision.Elapsed => Release1QuietDecision.Complete,
            Release1WindowDecision.Fail => Release1QuietDecision.FailWindow,
            Release1WindowDecision.None => Release1QuietDecision.None,
            _ => Release1QuietDecision.Hold,
        };
    }

    /// <summary>
    /// Anything other than Clear or Present, including undefined values, is read as Unknown, which holds
    /// the window rather than counting as clean or breached.
    /// </summary>
    private static Release1WindowObservation Observe(
        Release1QuietCensusObservation observation)
    {
        return observation switch
        {
            Release1QuietCensusObservation.Clear => Release1WindowObservation.Clean,
            Release1QuietCensusObservation.Present => Release1WindowObservation.Breached,
            _ => Release1WindowObservation.Unknown,
        };
    }
}
