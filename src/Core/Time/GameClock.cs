/*
 * Converts elapsed days plus minute of day into one absolute minute count, and splits such a count
 * back into day, minute of day and week.
 */
using System;

namespace OrganizedCrime.Core.Time;

public static class GameClock
{
    public const int MinutesPerDay = 1440;
    public const int MinutesPerWeek = 10080;

    /// <summary>
    /// Casting to double before multiplying keeps large day counts from overflowing int.
    /// </summary>
    public static double TotalMinutes(int elapsedDays, int minuteOfDay) =>
        elapsedDays * (double)MinutesPerDay + minuteOfDay;

    public static int Day(double totalMinutes) =>
        (int)Math.Floor(totalMinutes / MinutesPerDay);

    /// <summary>
    /// For example, 1500 minutes gives minute 60 here and day 1 from Day.
    /// </summary>
    public static int MinuteOfDay(double totalMinutes) =>
        (int)(totalMinutes % MinutesPerDay);

    public static int Week(double totalMinutes) =>
        (int)Math.Floor(totalMinutes / MinutesPerWeek);
}
