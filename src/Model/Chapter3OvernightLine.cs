/*
 * Picks the one-line overnight message for chapter 3 from a fixed priority order, and returns null
 * when the chapter is not active or nothing applies. The order is: the make-good urgency in the
 * ledger, a recent completed police raid, warehouse offer eligibility, a family job or product
 * demand due within a day, and finally a refusal cooldown. The first matching case wins, so moving
 * a check up or down changes which message the player sees.
 */
using OrganizedCrime.Core.Time;

namespace OrganizedCrime.Model;

public static class Chapter3OvernightLine
{
    public const float DurationSeconds = 4f;
    public const int Order = 100;

    public static string? Select(Chapter3State state, int chapterDay)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        if (state.Phase != Chapter3Phase.Active) return null;
        Chapter3MakeGoodUrgency urgency = state.Ledger.MostUrgentStage;
        if (urgency == Chapter3MakeGoodUrgency.BeatingDue)
            return "Arthur has stopped asking nicely.";
        if (urgency == Chapter3MakeGoodUrgency.WarningDue)
            return "Arthur has been asking where you are.";
        Chapter3RaidJournal? raid = state.Raid;
        double day = state.LastProcessedElapsedDay;
        // Matches only a completed raid that took at least one unit, on the raid's start day or
        // the day after, found by flooring StartMinutes over MinutesPerDay.
        if (raid is { Completed: true, ActualUnits: > 0 }
            && day >= Math.Floor(raid.StartMinutes / GameClock.MinutesPerDay)
            && day <= Math.Floor(raid.StartMinutes / GameClock.MinutesPerDay) + 1d)
            return $"Police have hit {raid.SiteName}. Nell has the details.";
        if (state.IsWarehouseOfferEligible()) return "Nell has something bigger in mind for you.";
        // The comparison against chapterDay + 1 also matches deadlines that are today or already
        // past, not only tomorrow.
        if (state.JobBoard.ActiveJob is { } activeJob && activeJob.DeadlineDay <= chapterDay + 1)
            return "The family's job is still waiting on you.";
        if (state.ActiveDemand is { } demand && demand.DueDay <= chapterDay + 1)
            return Chapter3NellCopy.DemandDueTomorrowText(
                demand.Quantity - demand.Delivered,
                demand.ProductName);
        // Fires only while the job board is idle after at least one refusal, and stays up until
        // the chapter day passes the cooldown day.
        if (state.JobBoard.OpenOffer is null && state.JobBoard.ActiveJob is null
            && state.JobBoard.RefusalStreak > 0
            && state.JobBoard.CooldownUntilDay is { } cooldownDay
            && chapterDay <= cooldownDay)
            return "Nell is wondering if you're still with the family.";
        return null;
    }
}
