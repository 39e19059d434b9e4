using OrganizedCrime.Core.Time;

namespace OrganizedCrime.Model;

/// <summary>
/// The miss-tracking state to save for the next tick, plus the action to take now. ActionKind is
/// None whenever Action is None.
/// </summary>
public sealed record Chapter3ArthurVisitDecision(
    Chapter3ArthurVisitKind PendingKind,
    int MissedEvenings,
    int LastAttemptedDay,
    Chapter3ArthurVisitAction Action,
    Chapter3ArthurVisitKind ActionKind);

public static class Chapter3ArthurVisitScheduler
{
    /// <summary>
    /// The window runs from minute 1080 (18:00) through minute 1380 (23:00) inclusive.
    /// </summary>
    public const int WindowStartMinutes = 18 * 60;
    public const int WindowEndMinutesExclusive = 23 * 60 + 1;
    // Phone fallback after two consecutive unanswered evenings.
    // Beatings never fall back to the phone.
    public const int MissedPhoneThreshold = 2;
    // Once a beating is due, two already-missed consecutive evenings widen its
    // window to any time today.
    public const int BeatingWidenedThreshold = 2;

    public static bool IsInWindow(int minuteOfDay) =>
        minuteOfDay >= WindowStartMinutes && minuteOfDay < WindowEndMinutesExclusive;

    // Widened-after-missed-evenings is a BEATING-ONLY rule.
    public static bool IsWidened(
        Chapter3ArthurVisitKind pending,
        int missedEvenings) =>
        pending == Chapter3ArthurVisitKind.Beating &&
        missedEvenings >= BeatingWidenedThreshold;

    // Beatings outrank warnings, and warnings outrank cooperation: a player
    // with an overdue warning is never scheduled cooperation first.
    public static Chapter3ArthurVisitKind DesiredPending(
        Chapter3MakeGoodLedger ledger,
        bool cooperationDue)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        // Beatings are checked first, so any BeatingDue entry wins even when warnings are also
        // due.
        if (ledger.Entries.Any(entry => entry.Stage == Chapter3MakeGoodStage.BeatingDue))
        {
            return Chapter3ArthurVisitKind.Beating;
        }

        if (ledger.Entries.Any(entry => entry.Stage == Chapter3MakeGoodStage.WarningDue))
        {
            return Chapter3ArthurVisitKind.Warning;
        }

        return cooperationDue
            ? Chapter3ArthurVisitKind.Cooperation
            : Chapter3ArthurVisitKind.None;
    }

    // Pure trigger schedule: an overdue visit waits for its next valid evening.
    public static Chapter3ArthurVisitDecision Decide(
        Chapter3ArthurVisitKind savedPending,
        int missedEvenings,
        int lastAttemptedDay,
        Chapter3ArthurVisitKind desiredPending,
        int chapterDay,
        int minuteOfDay,
        bool conditionsMet)
    {
        if (!Enum.IsDefined(savedPending))
        {
            throw new ArgumentOutOfRangeException(nameof(savedPending));
        }

        if (!Enum.IsDefined(desiredPending))
        {
            throw new ArgumentOutOfRangeException(nameof(desiredPending));
        }

        if (missedEvenings < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(missedEvenings));
        }

        // -1 means no evening has been attempted yet. It is also the value the None reset writes.
        if (lastAttemptedDay < -1)
        {
            throw new ArgumentOutOfRangeException(nameof(lastAttemptedDay));
        }

        if (chapterDay < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(chapterDay));
        }

        if (minuteOfDay is < 0 or >= GameClock.MinutesPerDay)
        {
            throw new ArgumentOutOfRangeException(nameof(minuteOfDay));
        }

        // With nothing due, all state resets: no misses and no attempted evening.
        if (desiredPending == Chapter3ArthurVisitKind.None)
        {
            return new Chapter3ArthurVisitDecision(
                Chapter3ArthurVisitKind.None,
                0,
                -1,
                Chapter3ArthurVisitAction.None,
                Chapter3ArthurVisitKind.None);
        }

        var pending = desiredPending;
        var missed = missedEvenings;
        var lastAttempted = lastAttemptedDay;

        // A change of pending kind restarts the miss count from the latest
        // already-past evening; a saved kind already mid-plan keeps its count.
        if (pending != savedPending)
        {
            missed = 0;
            // Seeding from the latest past evening stops earlier evenings counting as missed for
            // the new kind. Today's evening stays open unless its window has already closed.
            lastAttempted = LatestPastEvening(chapterDay, minuteOfDay);
        }

        // A widened beating ignores the clock: with two misses it fires at any minute of a day not
        // yet attempted.
        if (IsInWindow(minuteOfDay) || IsWidened(pending, missed))
        {
            // Each day yields at most one action, because acting stamps the day into
            // lastAttempted.
            if (chapterDay <= lastAttempted)
            {
                return new Chapter3ArthurVisitDecision(
                    pending,
                    missed,
                    lastAttempted,
                    Chapter3ArthurVisitAction.None,
                    Chapter3ArthurVisitKind.None);
            }

            if (missed >= MissedPhoneThreshold &&
                pending != Chapter3ArthurVisitKind.Beating)
            {
                return new Chapter3ArthurVisitDecision(
                    pending,
                    missed,
                    chapterDay,
                    Chapter3ArthurVisitAction.PhoneFallback,
                    pending);
            }

            if (conditionsMet)
            {
                return new Chapter3ArthurVisitDecision(
                    pending,
                    missed,
                    chapterDay,
                    Chapter3ArthurVisitAction.StartVisit,
                    pending);
            }

            // A conditions-gated evening retries next tick rather than
            // burning the day: the evening was not attempted yet.
            return new Chapter3ArthurVisitDecision(
                pending,
                missed,
                lastAttempted,
                Chapter3ArthurVisitAction.None,
                Chapter3ArthurVisitKind.None);
        }

        // Outside the window, only the evenings up to the latest already-past
        // one count as missed.
        var latestEvening = LatestPastEvening(chapterDay, minuteOfDay);
        // Example: lastAttempted 3, day 6 at 10:00. The latest past evening is 5, so missed grows
        // by 2 and lastAttempted becomes 5. Repeated ticks add nothing more.
        if (latestEvening > lastAttempted)
        {
            missed += latestEvening - lastAttempted;
            lastAttempted = latestEvening;
        }

        return new Chapter3ArthurVisitDecision(
            pending,
            missed,
            lastAttempted,
            Chapter3ArthurVisitAction.None,
            Chapter3ArthurVisitKind.None);
    }

    /// <summary>
    /// Up to minute 1380 tonight's window is still open, so only yesterday's evening has passed.
    /// From 1381 on, today's evening counts too.
    /// </summary>
    private static int LatestPastEvening(int chapterDay, int minuteOfDay) =>
        minuteOfDay < WindowEndMinutesExclusive ? chapterDay - 1 : chapterDay;
}
