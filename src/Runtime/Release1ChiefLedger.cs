using System;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>A successor record plus the one driver action it earns.</summary>
public sealed record Release1ChiefDecision(
    Release1ChiefRecord Next,
    Release1ChiefAction Action);

/// <summary>Pure rules for the Chief's demand, lockdown, forced-wanted and protection bookkeeping.</summary>
public static class Release1ChiefLedger
{
    /// <summary>Minutes the lockdown must have been engaged before the forced-wanted window can open.</summary>
    public const double ForcedWantedWarningAgeMinutes = 1440d;
    /// <summary>Game minute at which a forced-wanted night starts.</summary>
    public const int ForcedWantedCurfewStartMinutes = 1260;
    /// <summary>Minutes that must pass after the warning before forced wanted may fire.</summary>
    public const double ForcedWantedWarningGraceMinutes = 60d;
    /// <summary>Seconds kept below the search time when clamping the time since sighted.</summary>
    public const float ForcedWantedHoldMarginSeconds = 10f;

    /// <summary>True while a demand is open or was declined.</summary>
    public static bool IsUnpaid(Release1ChiefRecord record) =>
        record.State == Release1ChiefState.DemandOpen ||
        record.State == Release1ChiefState.Declined;

    /// <summary>Keeps the time since sighted at least <see cref="ForcedWantedHoldMarginSeconds"/> below the search time.</summary>
    /// <remarks>Non-finite inputs leave the value untouched.</remarks>
    public static float ClampTimeSinceSighted(float timeSinceSighted, float searchTime)
    {
        // A NaN or infinite reading is passed back as is, so the caller keeps whatever the game
        // already held.
        if (!float.IsFinite(timeSinceSighted) || !float.IsFinite(searchTime))
        {
            return timeSinceSighted;
        }

        // Caps the value at the search time less ten seconds, floored at zero. With a search time
        // of 30 the cap is 20, so 25 becomes 20. With a search time of 6 the cap is 0.
        return Math.Min(
            timeSinceSighted,
            Math.Max(0f, searchTime - ForcedWantedHoldMarginSeconds));
    }

    /// <summary>
    /// True when the forced-wanted window is open right now: the lockdown has been engaged for
    /// at least <see cref="ForcedWantedWarningAgeMinutes"/>, the record carries a warning (see
    /// <see cref="IsForcedWantedWarned"/>) at least <see cref="ForcedWantedWarningGraceMinutes"/>
    /// old when stamped, and the debt is still unpaid (see <see cref="IsUnpaid"/>).
    /// </summary>
    public static bool IsForcedWantedArmed(Release1ChiefRecord record, double nowMinutes, bool isProtected)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Bought protection overrides every other condition, including an overdue warning.
        if (isProtected)
        {
            return false;
        }
        // No open lockdown, no unpaid debt, or no warning yet: never armed.
        if (!record.LockdownEngaged || !IsUnpaid(record) || !IsForcedWantedWarned(record))
        {
            return false;
        }

        double engagedAt;
        // An engaged lockdown with no stamp cannot be aged, so the window stays shut until
        // StampLockdownEngaged records the time.
        if (record.LockdownEngagedAtMinutes is double openedAt)
        {
            engagedAt = openedAt;
        }
        else
        {
            // Lockdown engaged but stamp missing.
            return false;
        }
        // A NaN, infinite or negative clock never arms the window.
        if (double.IsNaN(nowMinutes) || double.IsInfinity(nowMinutes) || nowMinutes < 0d)
        {
            return false;
        }

        // The lockdown must be at least a full day old. Engaged at 100, it is still closed at 1539
        // and can open from 1540.
        if (nowMinutes - engagedAt < ForcedWantedWarningAgeMinutes)
        {
            return false;
        }

        // The warning stamp must also be an hour old. Warned at 1600, the window opens at 1660.
        if (record.ForcedWantedWarnedAtMinutes is double warnedAt)
        {
            return nowMinutes - warnedAt >= ForcedWantedWarningGraceMinutes;
        }

        // A warning counted without a stamp arms the window as soon as the age check passes, with
        // no grace hour.
        return true;
    }

    /// <summary>Identity of the forced-wanted night containing <paramref name="minutes"/>.</summary>
    /// <param name="minutes">A game-minutes reading.</param>
    /// <returns>Floor((minutes − 1260) / 1440): a fresh night key at each curfew start.</returns>
    public static int ForcedWantedNightKey(double minutes)
    {
        // Nights roll over at the curfew minute, not at midnight. Minutes 1260 to 2699 give key 0,
        // 1259 gives -1 and 2700 gives 1. The cast truncates and will overflow for huge readings.
        return (int)System.Math.Floor(
            (minutes - Release1ChiefLedger.ForcedWantedCurfewStartMinutes) /
            OrganizedCrime.Core.Time.GameClock.MinutesPerDay);
    }

    /// <summary>True once a forced-wanted warning has been stamped or counted beyond the lifts.</summary>
    public static bool IsForcedWantedWarned(Release1ChiefRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Each lift clears the stamp but keeps the count, so the count only signals a warning when
        // warnings outnumber paid and cooled lifts. Three warnings against two lifts still reads
        // as warned.
        return record.ForcedWantedWarnedAtMinutes is not null ||
               record.ForcedWantedWarnings > record.PaidLifts + record.CooledLifts;
    }

    /// <summary>Stamps the lockdown's engage time once, clock available.</summary>
    public static Release1ChiefDecision StampLockdownEngaged(Release1ChiefRecord record, double nowMinutes)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Only the first valid reading is kept. A stamp that is already set is never overwritten,
        // so later calls cannot push the day-long age bound back.
        if (record.LockdownEngaged && record.LockdownEngagedAtMinutes is null &&
            !double.IsNaN(nowMinutes) && !double.IsInfinity(nowMinutes) &&
            nowMinutes >= 0d)
        {
            return new Release1ChiefDecision(
                record with { LockdownEngagedAtMinutes = nowMinutes, Revision = record.Revision + 1 },
                Release1ChiefAction.None);
        }

        return new Release1ChiefDecision(record, Release1ChiefAction.None);
    }

    /// <summary>Records the forced-wanted warning: counts it and stamps the clock the window ages from.</summary>
    /// <remarks>Gated on an unpaid, engaged, clocked lockdown already past the age bound.</remarks>
    public static Release1ChiefDecision WarnForcedWanted(Release1ChiefRecord record, double nowMinutes)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The negated comparison does the same job as the age check in IsForcedWantedArmed, so
        // warning and arming share one boundary. Unlike StampLockdownEngaged, a negative clock is
        // not rejected here.
        if (record.LockdownEngaged && IsUnpaid(record) && !IsForcedWantedWarned(record) &&
            record.LockdownEngagedAtMinutes is double engagedAt &&
            !double.IsNaN(nowMinutes) && !double.IsInfinity(nowMinutes) &&
            !(nowMinutes - engagedAt < ForcedWantedWarningAgeMinutes))
        {
            return new Release1ChiefDecision(
                record with
                {
                    ForcedWantedWarnings = record.ForcedWantedWarnings + 1,
                    ForcedWantedWarnedAtMinutes = nowMinutes,
                    Revision = record.Revision + 1,
                },
                Release1ChiefAction.WarnForcedWanted);
        }

        return new Release1ChiefDecision(record, Release1ChiefAction.None);
    }

    /// <summary>Records a forced-wanted fire for the given night and whether it was dispatched.</summary>
    public static Release1ChiefDecision RecordForcedWantedFire(
        Release1ChiefRecord record,
        int night,
        bool dispatched)
    {
        ArgumentNullException.ThrowIfNull(record);

        // A fire is recorded only while the lockdown is engaged, so a fire arriving after a lift
        // changes nothing.
        if (!record.LockdownEngaged)
        {
            return new Release1ChiefDecision(record, Release1ChiefAction.None);
        }

        return new Release1ChiefDecision(
            record with
            {
                LastForcedWantedNight = night,
                ForcedWantedFires = record.ForcedWantedFires + 1,
                ForcedWantedDispatches = record.ForcedWantedDispatches + (dispatched ? 1 : 0),
                ForcedWantedDispatchRefusals = record.ForcedWantedDispatchRefusals + (!dispatched ? 1 : 0),
                Revision = record.Revision + 1,
            },
            Release1ChiefAction.FireForcedWanted);
    }

    /// <summary>True when the window is armed and the host player is outdoors during curfew, not pursued and not arrested.</summary>
    public static bool ShouldFireForcedWanted(
        Release1ChiefRecord record,
        double nowMinutes,
        Chapter3ForcedWantedTrigger trigger,
        bool isProtected)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(trigger);
        return IsForcedWantedArmed(record, nowMinutes, isProtected) &&
               trigger.IsHost &&
               trigger.CurfewActive &&
               trigger.Outdoors &&
               trigger.PursuitLevel == 0 &&
               trigger.Arrested == false;
    }

    /// <summary>True while bought protection still covers <paramref name="today"/>.</summary>
    public static bool IsProtected(Release1ChiefRecord record, int today)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The end day is exclusive: protection bought until day 10 covers day 9 but not day 10.
        return today >= 0 &&
               record.ProtectedUntilDay is int protectedUntil &&
               today < protectedUntil;
    }

    /// <summary>Days of protection that can still be bought, out of a fourteen-day ceiling.</summary>
    public static int ProtectionRoom(Release1ChiefRecord record, int today)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A lapsed end day counts as today, so expired protection gives the full room. With today
        // 3 and an end of 12, the room is 14 - 9 = 5.
        int until = Math.Max(today, record.ProtectedUntilDay ?? today);
        return Release1ChiefProtection.MaxBankedDays - (until - today);
    }

    /// <summary>Applies an observed event: opens or escalates a demand, or announces the lockdown.</summary>
    public static Release1ChiefDecision Observe(Release1ChiefRecord record, Release1ChiefObservedEvent observed)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Every path except the no-op paths returns this bumped revision, and the no-op paths
        // return the untouched record.
        Release1ChiefRecord next = record with { Revision = record.Revision + 1 };
        if (observed == Release1ChiefObservedEvent.CollectionDue)
        {
            switch (record.State)
            {
                case Release1ChiefState.Adopted:
                case Release1ChiefState.Settled:
                    // A fresh cycle resets the round, fees and journals, so effect ids from an
                    // earlier cycle are not carried over.
                    return new Release1ChiefDecision(
                        next with
                        {
                            State = Release1ChiefState.DemandOpen,
                            DemandRound = 1,
                            LastShortfallNoticed = null,
                            LastLateFeeChargedDay = null,
                            LateFeesCharged = 0,
                            AcceptedLogicalCorrelations = Array.Empty<string>(),
                            NativeEffectIds = Array.Empty<string>(),
                        },
                        Release1ChiefAction.OpenDemand);
                case Release1ChiefState.Declined:
                    // A re-opened declined demand keeps its fees and journals. The round rises by
                    // one and is capped at three.
                    return new Release1ChiefDecision(
                        next with
                        {
                            State = Release1ChiefState.DemandOpen,
                            DemandRound = Math.Min(record.DemandRound + 1, 3),
                            LastShortfallNoticed = null,
                        },
                        Release1ChiefAction.OpenDemand);
                default:
                    return new Release1ChiefDecision(record, Release1ChiefAction.None);
            }
        }

        // A pressure event against an adopted record opens the first round without sending an
        // OpenDemand action.
        if (record.State == Release1ChiefState.Adopted)
        {
            next = next with { State = Release1ChiefState.DemandOpen, DemandRound = 1 };
        }

        // This checks the advanced copy, so an adopted record counts as unpaid here. Paying,
        // settled and protection-paying records are ignored.
        if (!IsUnpaid(next))
        {
            return new Release1ChiefDecision(record, Release1ChiefAction.None);
        }

        // Every event other than RoseToWatched is treated as a lockdown announcement, which only
        // increments a counter. Engaging the lockdown is left to the caller.
        if (observed != Release1ChiefObservedEvent.RoseToWatched)
        {
            return new Release1ChiefDecision(
                next with { LockdownAnnouncements = next.LockdownAnnouncements + 1 },
                Release1ChiefAction.AnnounceLockdown);
        }

        return new Release1ChiefDecision(
            next with { WatchLinesSent = next.WatchLinesSent + 1 },
            Release1ChiefAction.RecordWatchLine);
    }

    /// <summary>Charges one late fee per new day while unpaid, escalating the round up to three.</summary>
    /// <remarks>The first call only stamps the day.</remarks>
    public static Release1ChiefDecision ChargeLateFee(Release1ChiefRecord record, int today)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!IsUnpaid(record))
        {
            return new Release1ChiefDecision(record, Release1ChiefAction.None);
        }

        // The first call only starts the fee clock, so no fee falls on the day a demand is first
        // seen.
        if (record.LastLateFeeChargedDay is not int lastCharged)
        {
            return new Release1ChiefDecision(
                record with { LastLateFeeChargedDay = today, Revision = record.Revision + 1 },
                Release1ChiefAction.None);
        }

        // Fees stop once the round reaches three, and a repeat or earlier day charges nothing.
        // Skipped days still add only one fee per call.
        if (today <= lastCharged || record.DemandRound >= 3)
        {
            return new Release1ChiefDecision(record, Release1ChiefAction.None);
        }

        return new Release1ChiefDecision(
            record with
            {
                DemandRound = record.DemandRound + 1,
                LastLateFeeChargedDay = today,
                LateFeesCharged = record.LateFeesCharged + 1,
                Revision = record.Revision + 1,
            },
            Release1ChiefAction.ChargeLateFee);
    }

    /// <summary>Declines an open demand.</summary>
    public static Release1ChiefDecision Decline(Release1ChiefRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.State == Release1ChiefState.DemandOpen)
        {
            return new Release1ChiefDecision(
                record with
                {
                    State = Release1ChiefState.Declined,
                    DeclineRepliesSent = record.DeclineRepliesSent + 1,
                    Revision = record.Revision + 1,
                },
                Release1ChiefAction.ReplyDeclined);
        }

        return new Release1ChiefDecision(record, Release1ChiefAction.None);
    }

    /// <summary>Returns a payment that was not applied to an open demand.</summary>
    public static Release1ChiefDecision AbandonUnappliedPayment(Release1ChiefRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.State == Release1ChiefState.Paying)
        {
            return new Release1ChiefDecision(
                record with { State = Release1ChiefState.DemandOpen, Revision = record.Revision + 1 },
                Release1ChiefAction.None);
        }

        return new Release1ChiefDecision(record, Release1ChiefAction.None);
    }

    /// <summary>Settles a payment and lifts an engaged lockdown.</summary>
    public static Release1ChiefDecision Settle(Release1ChiefRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.State != Release1ChiefState.Paying)
        {
            return new Release1ChiefDecision(record, Release1ChiefAction.None);
        }

        Release1ChiefRecord settled = record with
        {
            State = Release1ChiefState.Settled,
            Revision = record.Revision + 1,
        };
        if (!record.LockdownEngaged)
        {
            return new Release1ChiefDecision(settled, Release1ChiefAction.None);
        }

        // Both kinds of lift clear the stamps so the next lockdown ages from scratch. The warning
        // count stays, and the lift counters offset it.
        return new Release1ChiefDecision(
            settled with
            {
                LockdownEngaged = false,
                PaidLifts = record.PaidLifts + 1,
                LockdownEngagedAtMinutes = null,
                LastForcedWantedNight = null,
                ForcedWantedWarnedAtMinutes = null,
            },
            Release1ChiefAction.LiftPaid);
    }

    /// <summary>Lifts an engaged lockdown once pressure has cooled below watched.</summary>
    public static Release1ChiefDecision CoolBelowWatched(Release1ChiefRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.LockdownEngaged)
        {
            return new Release1ChiefDecision(
                record with
                {
                    LockdownEngaged = false,
                    CooledLifts = record.CooledLifts + 1,
                    Revision = record.Revision + 1,
                    LockdownEngagedAtMinutes = null,
                    LastForcedWantedNight = null,
                    ForcedWantedWarnedAtMinutes = null,
                },
                Release1ChiefAction.LiftCooled);
        }

        return new Release1ChiefDecision(record, Release1ChiefAction.None);
    }

    /// <summary>Offers protection once.</summary>
    public static Release1ChiefDecision OfferProtection(Release1ChiefRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!record.ProtectionOffered)
        {
            return new Release1ChiefDecision(
                record with { ProtectionOffered = true, Revision = record.Revision + 1 },
                Release1ChiefAction.OfferProtection);
        }

        return new Release1ChiefDecision(record, Release1ChiefAction.None);
    }

    /// <summary>Refuses a protection purchase while a debt is still unpaid.</summary>
    public static Release1ChiefDecision RefuseProtectionWhileUnpaid(Release1ChiefRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // There is no state check here: every call counts a refusal and bumps the revision.
        return new Release1ChiefDecision(
            record with
            {
                ProtectionSettleFirstRefusals = record.ProtectionSettleFirstRefusals + 1,
                Revision = record.Revision + 1,
            },
            Release1ChiefAction.RefuseProtection);
    }

    /// <summary>Extends protection by seven days from today or from the current end, whichever is later.</summary>
    public static Release1ChiefDecision ApplyProtectionPurchase(Release1ChiefRecord record, int today)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Purchases stack from the later of today and the current end. Buying on day 5 with an end
        // of 8 gives 15. The 14-day room is checked by the caller through ProtectionRoom.
        int until = Math.Max(today, record.ProtectedUntilDay ?? today);
        return new Release1ChiefDecision(
            record with { ProtectedUntilDay = until + Release1ChiefProtection.CoverDaysPerPurchase, Revision = record.Revision + 1 },
            Release1ChiefAction.ApplyProtection);
    }

    /// <summary>Warns once, on the day before protection ends.</summary>
    public static Release1ChiefDecision WarnProtectionEnding(Release1ChiefRecord record, int today)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The warning is keyed to the end day, so extending protection allows a new warning for
        // the new end. A day skipped past the eve gets no warning.
        if (record.ProtectedUntilDay is int protectedUntil &&
            today == protectedUntil - 1 &&
            record.ProtectionWarnedForUntilDay != protectedUntil)
        {
            return new Release1ChiefDecision(
                record with { ProtectionWarnedForUntilDay = protectedUntil, Revision = record.Revision + 1 },
                Release1ChiefAction.WarnProtectionEnding);
        }

        return new Release1ChiefDecision(record, Release1ChiefAction.None);
    }

    /// <summary>Clears protection once it has run out.</summary>
    public static Release1ChiefDecision NoticeProtectionLapse(Release1ChiefRecord record, int today)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The notice fires on or after the end day, once, because it clears the end day.
        if (record.ProtectedUntilDay is int protectedUntil && today >= protectedUntil)
        {
            return new Release1ChiefDecision(
                record with
                {
                    ProtectedUntilDay = null,
                    ProtectionWarnedForUntilDay = null,
                    ProtectionLapseNotices = record.ProtectionLapseNotices + 1,
                    Revision = record.Revision + 1,
                },
                Release1ChiefAction.NoticeProtectionLapse);
        }

        return new Release1ChiefDecision(record, Release1ChiefAction.None);
    }

    /// <summary>Returns a protection payment that was not applied.</summary>
    public static Release1ChiefDecision AbandonUnappliedProtectionPayment(Release1ChiefRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.State == Release1ChiefState.PayingProtection)
        {
            return new Release1ChiefDecision(
                record with
                {
                    State = record.DemandRound == 0 ? Release1ChiefState.Adopted : Release1ChiefState.Settled,
                    Revision = record.Revision + 1,
                },
                Release1ChiefAction.None);
        }

        return new Release1ChiefDecision(record, Release1ChiefAction.None);
    }
}
