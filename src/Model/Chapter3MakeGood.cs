/*
 * Holds make-good debts, the three kinds of source that can open one, and a ledger that collects
 * them with a processed-day marker and the next id to hand out. Each Validate throws
 * ArgumentException on the first bad field it finds. The ledger's Validate runs every entry's own
 * Validate, then rejects duplicate ids and bad counters. Open status and urgency are worked out
 * only from entries whose status is not Paid. The ledger's equality compares entry contents in
 * order, because the record's generated equality would compare the list by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

public sealed record Chapter3MakeGoodPaidEffect(Chapter3MakeGood MakeGood) : Chapter3MakeGoodEffect;

public abstract record Chapter3MakeGoodSource;

public sealed record Chapter3FailedJobSource(int JobId, Chapter3JobType JobType) : Chapter3MakeGoodSource;

public sealed record Chapter3MissedCutSource(int WeekIndex) : Chapter3MakeGoodSource;

public sealed record Chapter3MissedDemandSource(string DemandId) : Chapter3MakeGoodSource;

public sealed record Chapter3MakeGood(
    int Id,
    Chapter3MakeGoodSource Source,
    int Amount,
    int OpenedDay,
    int DueDay,
    Chapter3MakeGoodStatus Status,
    Chapter3MakeGoodStage Stage,
    int? WarningDeliveredDay,
    int? BeatingDeliveredDay)
{
    /// <summary>
    /// Checks run in a fixed order, so a record with several bad fields reports only the first one.
    /// </summary>
    public void Validate()
    {
        if (Id <= 0)
        {
            throw new ArgumentException("Chapter 3 make-good id was invalid.", nameof(Id));
        }

        if (Source is null)
        {
            throw new ArgumentException("Chapter 3 make-good source was missing.", nameof(Source));
        }

        // This follows the null check because a null source would reach ValidateSource's default
        // case and fail on GetType with a NullReferenceException instead of an ArgumentException.
        ValidateSource(Source);

        if (Amount < 0)
        {
            throw new ArgumentException("Chapter 3 make-good amount was negative.", nameof(Amount));
        }

        if (OpenedDay < 0)
        {
            throw new ArgumentException("Chapter 3 make-good open day was negative.", nameof(OpenedDay));
        }

        // An equal due day is accepted: opened 5 and due 5 passes, while opened 5 and due 4
        // throws.
        if (DueDay < OpenedDay)
        {
            throw new ArgumentException("Chapter 3 make-good due day was before its open day.", nameof(DueDay));
        }

        if (!Enum.IsDefined(typeof(Chapter3MakeGoodStatus), Status))
        {
            throw new ArgumentException($"Chapter 3 make-good status was unknown: {(int)Status}.", nameof(Status));
        }

        if (!Enum.IsDefined(typeof(Chapter3MakeGoodStage), Stage))
        {
            throw new ArgumentException($"Chapter 3 make-good stage was unknown: {(int)Stage}.", nameof(Stage));
        }

        // The pattern is false for null, so a day that is not set passes; only a negative value
        // set here throws.
        if (WarningDeliveredDay is < 0)
        {
            throw new ArgumentException("Chapter 3 warning day was negative.", nameof(WarningDeliveredDay));
        }

        if (BeatingDeliveredDay is < 0)
        {
            throw new ArgumentException("Chapter 3 beating day was negative.", nameof(BeatingDeliveredDay));
        }
    }

    /// <summary>
    /// Every failure names Source as the parameter, even when the bad value is a field inside the
    /// source.
    /// </summary>
    private static void ValidateSource(Chapter3MakeGoodSource source)
    {
        switch (source)
        {
            case Chapter3FailedJobSource failedJob:
                if (failedJob.JobId <= 0)
                {
                    throw new ArgumentException("Chapter 3 make-good job id was invalid.", nameof(Source));
                }

                if (!Enum.IsDefined(typeof(Chapter3JobType), failedJob.JobType))
                {
                    throw new ArgumentException($"Chapter 3 make-good job type was unknown: {(int)failedJob.JobType}.", nameof(Source));
                }

                break;
            case Chapter3MissedCutSource missedCut:
                if (missedCut.WeekIndex < 0)
                {
                    throw new ArgumentException("Chapter 3 make-good week index was negative.", nameof(Source));
                }

                break;
            case Chapter3MissedDemandSource missedDemand:
                if (string.IsNullOrWhiteSpace(missedDemand.DemandId))
                {
                    throw new ArgumentException("Chapter 3 make-good demand id was empty.", nameof(Source));
                }

                break;
            // Any other subtype of the source type is rejected, so a new kind of source needs its
            // own case here.
            default:
                throw new ArgumentException(
                    $"Chapter 3 make-good source was unknown: {source.GetType().Name}.",
                    nameof(Source));
        }
    }
}

public sealed record Chapter3MakeGoodLedger(
    IReadOnlyList<Chapter3MakeGood> Entries,
    int LastProcessedDay,
    int NextId)
{
    /// <summary>
    /// A LastProcessedDay of -1 is the lowest value Validate accepts, one below the first valid day
    /// 0, and ids start at 1 because entry ids must be positive.
    /// </summary>
    public static Chapter3MakeGoodLedger Empty => new(Array.Empty<Chapter3MakeGood>(), -1, 1);

    public bool HasOpenMakeGood => Entries.Any(entry => entry.Status != Chapter3MakeGoodStatus.Paid);

    public Chapter3MakeGoodUrgency MostUrgentStage
    {
        get
        {
            var mostUrgent = Chapter3MakeGoodUrgency.None;

            foreach (var entry in Entries)
            {
                if (entry.Status == Chapter3MakeGoodStatus.Paid)
                {
                    continue;
                }

                // Any stage other than the two due stages counts as plain Open.
                var urgency = entry.Stage switch
                {
                    Chapter3MakeGoodStage.WarningDue => Chapter3MakeGoodUrgency.WarningDue,
                    Chapter3MakeGoodStage.BeatingDue => Chapter3MakeGoodUrgency.BeatingDue,
                    _ => Chapter3MakeGoodUrgency.Open,
                };

                // The comparison uses the enum's underlying values. With no unpaid entries the
                // result stays None.
                if (urgency > mostUrgent)
                {
                    mostUrgent = urgency;
                }
            }

            return mostUrgent;
        }
    }

    /// <summary>
    /// SequenceEqual makes order matter, so two ledgers holding the same entries in a different
    /// order are not equal.
    /// </summary>
    public bool Equals(Chapter3MakeGoodLedger? other)
    {
        return other is not null
            && Entries.SequenceEqual(other.Entries)
            && LastProcessedDay == other.LastProcessedDay
            && NextId == other.NextId;
    }

    public override int GetHashCode()
    {
        // Entries are added in list order, which keeps the hash in line with the order-sensitive
        // Equals.
        var hash = new HashCode();

        foreach (var entry in Entries)
        {
            hash.Add(entry);
        }

        hash.Add(LastProcessedDay);
        hash.Add(NextId);
        return hash.ToHashCode();
    }

    public void Validate()
    {
        if (Entries is null)
        {
            throw new ArgumentException("Chapter 3 make-good entries were missing.", nameof(Entries));
        }

        var ids = new HashSet<int>();

        foreach (var entry in Entries)
        {
            if (entry is null)
            {
                throw new ArgumentException("Chapter 3 make-good entry was missing.", nameof(Entries));
            }

            // Each entry is checked before its id is recorded, so an invalid entry throws its own
            // error before any duplicate is reported.
            entry.Validate();
            // HashSet.Add returns false for an id it has already seen; for ids 1, 2, 1 the third
            // entry throws.
            if (!ids.Add(entry.Id))
            {
                throw new ArgumentException($"Chapter 3 make-good id was duplicated: {entry.Id}.", nameof(Entries));
            }
        }

        if (LastProcessedDay < -1)
        {
            throw new ArgumentException("Chapter 3 ledger last processed day was invalid.", nameof(LastProcessedDay));
        }

        if (NextId <= 0)
        {
            throw new ArgumentException("Chapter 3 next make-good id was invalid.", nameof(NextId));
        }
    }
}
