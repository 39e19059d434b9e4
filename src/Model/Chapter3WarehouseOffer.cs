/*
 * Models a warehouse purchase offer and how it moves forward day by day. The record holds the day
 * the offer opened, the last reminder week reached, the purchase state, and two counters, and
 * `Validate` checks how these fields fit together. `OnDayTick` takes the current offer, or none,
 * and returns the next one: it opens an offer when none exists, and it raises the reminder week as
 * whole weeks pass.
 */
namespace OrganizedCrime.Model;

public sealed record Chapter3WarehouseOffer(int OpenedDay, int LastReminderWeek = 0, bool Purchased = false, int? PurchasedDay = null, int NotReadyCount = 0, int FellThroughCount = 0)
{
    public void Validate()
    {
        if (OpenedDay < 0) throw new ArgumentException("Chapter 3 warehouse offer opened before day 0.");
        if (LastReminderWeek < 0) throw new ArgumentException("Chapter 3 warehouse last reminder week was negative.");
        // A purchase must carry a day, and a purchase day is only allowed on a purchased offer.
        if (Purchased != PurchasedDay.HasValue) throw new ArgumentException("Chapter 3 warehouse purchase day disagrees with the purchased flag.");
        if (PurchasedDay.HasValue && PurchasedDay.Value < OpenedDay) throw new ArgumentException("Chapter 3 warehouse was purchased before it was offered.");
        if (NotReadyCount < 0) throw new ArgumentException("Chapter 3 warehouse not-ready count was negative.");
        if (FellThroughCount < 0) throw new ArgumentException("Chapter 3 warehouse fell-through count was negative.");
    }
}

public static class Chapter3WarehouseOfferTransitions
{
    public const int ReminderIntervalDays = 7;

    public static Chapter3WarehouseOffer? OnDayTick(Chapter3WarehouseOffer? offer, int chapterDay, bool eligible, bool owned)
    {
        if (chapterDay < 0) throw new ArgumentOutOfRangeException(nameof(chapterDay), "Chapter 3 chapter day was negative.");
        // Once purchased, the offer is frozen and returned as is.
        if (offer != null && offer.Purchased) return offer;
        if (offer == null)
        {
            // `eligible` and `owned` are only checked here, so a later loss of eligibility leaves
            // an open offer alone.
            return eligible && !owned ? new Chapter3WarehouseOffer(chapterDay) : null;
        }
        // Integer division counts whole weeks since opening, so an offer opened on day 3 reaches
        // week 2 on day 17, since 14 / 7 = 2.
        var week = (chapterDay - offer.OpenedDay) / ReminderIntervalDays;
        // The reminder week only rises; within the same week the same instance is returned.
        return week <= offer.LastReminderWeek ? offer : offer with { LastReminderWeek = week };
    }
}
