using OrganizedCrime.Core.Time;

namespace OrganizedCrime.Model;

/// <summary>
/// Runtime copy of the Release 1 quest rows, in the words of Chapter 3's quest copy: blank names
/// fall back to generic wording, so a row never reads with a gap.
/// </summary>
public static class Release1QuestCopy
{
    /// <summary>For example "10 bricks of OG Kush"; one unit reads "1 brick of OG Kush".</summary>
    public static string Goods(int quantity, string? packagingName, string? productName)
    {
        var packaging = string.IsNullOrWhiteSpace(packagingName) ? "unit" : packagingName.ToLowerInvariant();
        var product = string.IsNullOrWhiteSpace(productName) ? "your best product" : productName;
        return $"{quantity} {packaging}{(quantity == 1 ? string.Empty : "s")} of {product}";
    }

    public static string LeaveEntryText(string goods, string? dropName) =>
        $"Leave {goods} at {(string.IsNullOrWhiteSpace(dropName) ? "the drop" : dropName)}";

    public static string PickUpEntryText(string goods, string? dropName) =>
        $"Pick up {goods} at {(string.IsNullOrWhiteSpace(dropName) ? "the drop" : dropName)}";

    public static string HoldEntryText(int hours) =>
        $"Keep it in one closet of the HQ hold room for {hours} hours";

    /// <summary>The due time once the acceptance time is on file, the span from acceptance until then.</summary>
    public static string DeadlineEntryText(double deadlineGameMinutes, double? acceptedAtGameMinutes) =>
        acceptedAtGameMinutes is { } accepted
            ? $"Due by {GameTime(accepted + deadlineGameMinutes)}"
            : $"Due within {deadlineGameMinutes / 60d:0} hours of accepting";

    /// <summary>The window's end once the area was first seen clear, its length until then.</summary>
    public static string QuietEntryText(double windowGameMinutes, double? clearSinceGameMinutes) =>
        clearSinceGameMinutes is { } since
            ? $"Keep every cook at your properties cold until {GameTime(since + windowGameMinutes)}"
            : $"Keep every cook at your properties cold for {windowGameMinutes / 60d:0} hours";

    public static string EnvelopeEntryText(int amount) => $"Leave ${amount:N0} in the HQ hold room";

    /// <summary>Canonical game minutes as the day and the 24-hour time, e.g. 2100 reads "day 1, 11:00".</summary>
    private static string GameTime(double totalMinutes)
    {
        var minutes = (long)Math.Floor(totalMinutes);
        return $"day {minutes / GameClock.MinutesPerDay}, {minutes % GameClock.MinutesPerDay / 60:00}:{minutes % 60:00}";
    }
}
