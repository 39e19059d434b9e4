/*
 * Keeps a ledger of debts owed to the family as immutable data. Every operation takes a ledger and
 * returns a transition holding the next ledger plus the effects the caller should act on, and it
 * builds new lists and records instead of writing to the input. A debt is opened from a failed
 * job, a missed cut or a missed demand; each source can open at most one debt, which gets the next
 * id and a due day. OnDayTick moves open debts past their due day to overdue with a warning
 * pending. Once the warning is recorded as delivered and enough days pass, it sets a beating
 * pending. The Record methods clear those pending stages, and Pay closes a debt for good.
 */
namespace OrganizedCrime.Model;

/// <summary>The single reaction that event consequences may return.</summary>
public sealed record Chapter3MakeGoodTransition(
    Chapter3MakeGoodLedger Ledger,
    IReadOnlyList<Chapter3MakeGoodEffect> Effects);

/// <summary>Pure make-good ledger behavior. No events, clock calls, saves, or money.</summary>
public static class Chapter3MakeGoods
{
    /// <summary>
    /// Opens a debt for a failed job that owes exactly the job's reward, so a reward of 0 passes
    /// validation and opens a $0 debt. Calling again with the same job id and type finds the
    /// existing entry in Open, which returns the ledger untouched and emits no effects.
    /// </summary>
    public static Chapter3MakeGoodTransition OpenForFailedJob(
        Chapter3MakeGoodLedger ledger,
        int jobId,
        Chapter3JobType jobType,
        int reward,
        int chapterDay)
    {
        if (ledger is null) throw new ArgumentNullException(nameof(ledger));
        if (jobId <= 0)
            throw new ArgumentOutOfRangeException(nameof(jobId), "Chapter 3 make-good job id was invalid.");
        // Enum.IsDefined rejects integers cast to Chapter3JobType that name no member, so a value
        // such as (Chapter3JobType)999 throws here instead of being stored in a source.
        if (!Enum.IsDefined(typeof(Chapter3JobType), jobType))
            throw new ArgumentException($"Chapter 3 make-good job type was unknown: {(int)jobType}.", nameof(jobType));
        if (reward < 0)
            throw new ArgumentOutOfRangeException(nameof(reward), "Chapter 3 make-good reward was negative.");
        if (chapterDay < 0)
            throw new ArgumentOutOfRangeException(nameof(chapterDay), "Chapter 3 make-good open day was negative.");

        return Open(ledger, new Chapter3FailedJobSource(jobId, jobType), reward, chapterDay);
    }

    /// <summary>
    /// Opens a debt for a missed weekly cut, keyed by week index, so a second call for the same
    /// week adds nothing.
    /// </summary>
    public static Chapter3MakeGoodTransition OpenForMissedCut(
        Chapter3MakeGoodLedger ledger,
        int weekIndex,
        int cutAmount,
        int chapterDay)
    {
        if (ledger is null) throw new ArgumentNullException(nameof(ledger));
        if (weekIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(weekIndex), "Chapter 3 make-good week index was negative.");
        if (cutAmount < 0)
            throw new ArgumentOutOfRangeException(nameof(cutAmount), "Chapter 3 make-good cut amount was negative.");
        if (chapterDay < 0)
            throw new ArgumentOutOfRangeException(nameof(chapterDay), "Chapter 3 make-good open day was negative.");

        // Integer arithmetic truncates, so any fraction of a dollar is dropped: at a 50 percent
        // setting, a cut of 999 would give 499.
        var due = cutAmount * Chapter3MakeGoodTuning.MissedCutPercent / 100;
        return Open(ledger, new Chapter3MissedCutSource(weekIndex), due, chapterDay);
    }

    /// <summary>
    /// Opens a debt for a demand that went short, keyed by demand id, so each demand yields at most
    /// one entry; blank or whitespace ids throw.
    /// </summary>
    public static Chapter3MakeGoodTransition OpenForMissedDemand(
        Chapter3MakeGoodLedger ledger,
        string demandId,
        int shortfallUnits,
        int unitValue,
        int chapterDay)
    {
        if (ledger is null) throw new ArgumentNullException(nameof(ledger));
        if (string.IsNullOrWhiteSpace(demandId))
            throw new ArgumentException("Chapter 3 make-good demand id was empty.", nameof(demandId));
        if (shortfallUnits < 0)
            throw new ArgumentOutOfRangeException(nameof(shortfallUnits), "Chapter 3 make-good shortfall was negative.");
        if (unitValue < 0)
            throw new ArgumentOutOfRangeException(nameof(unitValue), "Chapter 3 make-good unit value was negative.");
        if (chapterDay < 0)
            throw new ArgumentOutOfRangeException(nameof(chapterDay), "Chapter 3 make-good open day was negative.");

        // The amount is units short times unit value, so 3 units short at 200 each opens a debt of
        // 600. Zero units still opens a debt of 0.
        return Open(
            ledger,
            new Chapter3MissedDemandSource(demandId),
            shortfallUnits * unitValue,
            chapterDay);
    }

    /// <summary>
    /// Advances the ledger to a new day and reports escalations as effects. A day at or before
    /// LastProcessedDay returns the ledger unchanged, so repeating a tick for the same day cannot
    /// emit the overdue or beating effects twice.
    /// </summary>
    public static Chapter3MakeGoodTransition OnDayTick(Chapter3MakeGoodLedger ledger, int chapterDay)
    {
        if (ledger is null) throw new ArgumentNullException(nameof(ledger));
        if (chapterDay <= ledger.LastProcessedDay)
            return new Chapter3MakeGoodTransition(ledger, Array.Empty<Chapter3MakeGoodEffect>());

        // The new ledger takes this copy even when no entry changed; in that case only
        // LastProcessedDay moves.
        var entries = ledger.Entries.ToList();
        var effects = new List<Chapter3MakeGoodEffect>();

        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            // Paid entries never escalate again.
            if (entry.Status == Chapter3MakeGoodStatus.Paid)
                continue;

            // The comparison is strict. An entry due on day 6 is still open on the tick for day 6
            // and turns overdue on the first tick for day 7 or later.
            if (entry.Status == Chapter3MakeGoodStatus.Open && chapterDay > entry.DueDay)
            {
                entry = entry with
                {
                    Status = Chapter3MakeGoodStatus.Overdue,
                    Stage = Chapter3MakeGoodStage.WarningDue,
                };
                entries[index] = entry;
                // Each entry that goes overdue emits two effects, overdue first and then
                // warning-due, and both carry the updated entry.
                effects.Add(new Chapter3MakeGoodOverdueEffect(entry));
                effects.Add(new Chapter3WarningDueEffect(entry));
                // Skipping the beating check keeps a single tick from both raising the warning and
                // scheduling a beating.
                continue;
            }

            // A beating is scheduled only after RecordWarningDelivered has cleared the stage and
            // stamped WarningDeliveredDay, and only while no beating has been delivered. Requiring
            // Stage None also stops a pending beating from being emitted again on later ticks. For
            // example, a warning delivered on day 8 becomes beating-due on the first tick on or
            // after day 8 plus WarningToBeatingDays.
            if (entry.Status == Chapter3MakeGoodStatus.Overdue
                && entry.Stage == Chapter3MakeGoodStage.None
                && entry.WarningDeliveredDay is { } warningDay
                && entry.BeatingDeliveredDay is null
                && chapterDay >= warningDay + Chapter3MakeGoodTuning.WarningToBeatingDays)
            {
                entry = entry with { Stage = Chapter3MakeGoodStage.BeatingDue };
                entries[index] = entry;
                effects.Add(new Chapter3BeatingDueEffect(entry));
            }
        }

        return new Chapter3MakeGoodTransition(
            ledger with { Entries = entries, LastProcessedDay = chapterDay },
            effects);
    }

    /// <summary>
    /// Acknowledges that one entry's warning was delivered, and only acts while that warning is
    /// pending. An unknown id, a paid entry or any other stage gives back the same ledger with no
    /// effects. Clearing the stage and stamping the day is what lets OnDayTick later schedule the
    /// beating.
    /// </summary>
    public static Chapter3MakeGoodTransition RecordWarningDelivered(
        Chapter3MakeGoodLedger ledger,
        int id,
        int chapterDay)
    {
        if (ledger is null) throw new ArgumentNullException(nameof(ledger));
        var index = FindIndex(ledger, id);
        if (index < 0)
            return new Chapter3MakeGoodTransition(ledger, Array.Empty<Chapter3MakeGoodEffect>());

        var entry = ledger.Entries[index];
        if (entry.Status == Chapter3MakeGoodStatus.Paid
            || entry.Stage != Chapter3MakeGoodStage.WarningDue)
            return new Chapter3MakeGoodTransition(ledger, Array.Empty<Chapter3MakeGoodEffect>());

        var entries = ledger.Entries.ToList();
        entries[index] = entry with
        {
            Stage = Chapter3MakeGoodStage.None,
            WarningDeliveredDay = chapterDay,
        };

        return new Chapter3MakeGoodTransition(
            ledger with { Entries = entries },
            Array.Empty<Chapter3MakeGoodEffect>());
    }

    /// <summary>
    /// Acknowledges a delivered beating for one entry while one is pending. The stamped
    /// BeatingDeliveredDay stops OnDayTick from scheduling another beating for it, and the entry
    /// stays Overdue until paid. Any other case returns the same ledger.
    /// </summary>
    public static Chapter3MakeGoodTransition RecordBeatingDelivered(
        Chapter3MakeGoodLedger ledger,
        int id,
        int chapterDay)
    {
        if (ledger is null) throw new ArgumentNullException(nameof(ledger));
        var index = FindIndex(ledger, id);
        if (index < 0)
            return new Chapter3MakeGoodTransition(ledger, Array.Empty<Chapter3MakeGoodEffect>());

        var entry = ledger.Entries[index];
        if (entry.Status == Chapter3MakeGoodStatus.Paid
            || entry.Stage != Chapter3MakeGoodStage.BeatingDue)
            return new Chapter3MakeGoodTransition(ledger, Array.Empty<Chapter3MakeGoodEffect>());

        var entries = ledger.Entries.ToList();
        entries[index] = entry with
        {
            Stage = Chapter3MakeGoodStage.None,
            BeatingDeliveredDay = chapterDay,
        };

        return new Chapter3MakeGoodTransition(
            ledger with { Entries = entries },
            Array.Empty<Chapter3MakeGoodEffect>());
    }

    /// <summary>
    /// Marks every overdue entry with no beating yet as beaten on the given day, whatever its
    /// stage, which also clears a pending warning or beating. An entry with no warning recorded
    /// gets its warning stamped on the same day. Entries still Open are left alone. When no entry
    /// qualifies, the original ledger instance comes back.
    /// </summary>
    public static Chapter3MakeGoodTransition RecordBeatingByAttack(
        Chapter3MakeGoodLedger ledger,
        int chapterDay)
    {
        if (ledger is null) throw new ArgumentNullException(nameof(ledger));

        var entries = ledger.Entries.ToList();
        var changed = false;
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            if (entry.Status != Chapter3MakeGoodStatus.Overdue
                || entry.BeatingDeliveredDay is not null)
                continue;

            entries[index] = entry with
            {
                Stage = Chapter3MakeGoodStage.None,
                WarningDeliveredDay = entry.WarningDeliveredDay ?? chapterDay,
                BeatingDeliveredDay = chapterDay,
            };
            changed = true;
        }

        return changed
            ? new Chapter3MakeGoodTransition(
                ledger with { Entries = entries },
                Array.Empty<Chapter3MakeGoodEffect>())
            : new Chapter3MakeGoodTransition(ledger, Array.Empty<Chapter3MakeGoodEffect>());
    }

    /// <summary>
    /// Closes a debt by setting status Paid with no pending stage, which OnDayTick and the Record
    /// methods then ignore. Unknown ids and already-paid entries return the same ledger with no
    /// effect, so a second payment emits nothing. The paid entry stays in the ledger, so Open still
    /// refuses a new debt from the same source.
    /// </summary>
    public static Chapter3MakeGoodTransition Pay(Chapter3MakeGoodLedger ledger, int id)
    {
        if (ledger is null) throw new ArgumentNullException(nameof(ledger));
        var index = FindIndex(ledger, id);
        if (index < 0)
            return new Chapter3MakeGoodTransition(ledger, Array.Empty<Chapter3MakeGoodEffect>());

        var current = ledger.Entries[index];
        if (current.Status == Chapter3MakeGoodStatus.Paid)
            return new Chapter3MakeGoodTransition(ledger, Array.Empty<Chapter3MakeGoodEffect>());

        var paid = current with
        {
            Status = Chapter3MakeGoodStatus.Paid,
            Stage = Chapter3MakeGoodStage.None,
        };

        var entries = ledger.Entries.ToList();
        entries[index] = paid;

        return new Chapter3MakeGoodTransition(
            ledger with { Entries = entries },
            new[] { new Chapter3MakeGoodPaidEffect(paid) });
    }

    /// <summary>
    /// Gives a short description of a source; any other source type, and null, falls to "unknown
    /// source".
    /// </summary>
    public static string DescribeSource(Chapter3MakeGoodSource source)
        => source switch
        {
            Chapter3FailedJobSource failed => $"failed {failed.JobType} job",
            Chapter3MissedCutSource missed => $"missed week {missed.WeekIndex} cut",
            Chapter3MissedDemandSource missed => $"missed demand {missed.DemandId}",
            _ => "unknown source",
        };

    /// <summary>
    /// Shared by the three public open methods, which validate their arguments before calling it;
    /// it assumes a non-null ledger.
    /// </summary>
    private static Chapter3MakeGoodTransition Open(
        Chapter3MakeGoodLedger ledger,
        Chapter3MakeGoodSource source,
        int amount,
        int chapterDay)
    {
        // Any existing entry whose source is equal blocks the open, whether that entry is open,
        // overdue or paid.
        if (ledger.Entries.Any(entry => entry.Source == source))
            return new Chapter3MakeGoodTransition(ledger, Array.Empty<Chapter3MakeGoodEffect>());

        // The id comes from NextId and the due day is the open day plus DueDays. The entry starts
        // with no pending stage and with both delivery days null.
        var entry = new Chapter3MakeGood(
            ledger.NextId,
            source,
            amount,
            chapterDay,
            chapterDay + Chapter3MakeGoodTuning.DueDays,
            Chapter3MakeGoodStatus.Open,
            Chapter3MakeGoodStage.None,
            null,
            null);

        // The entry is appended and NextId advances by one, so ids grow in opening order.
        return new Chapter3MakeGoodTransition(
            ledger with
            {
                Entries = ledger.Entries.Append(entry).ToArray(),
                NextId = ledger.NextId + 1,
            },
            new[] { new Chapter3MakeGoodOpenedEffect(entry) });
    }

    /// <summary>
    /// A linear search that returns the first matching position, or -1 when no entry has the id;
    /// each caller treats -1 as a no-op.
    /// </summary>
    private static int FindIndex(Chapter3MakeGoodLedger ledger, int id)
    {
        for (var index = 0; index < ledger.Entries.Count; index++)
        {
            if (ledger.Entries[index].Id == id)
                return index;
        }

        return -1;
    }
}
