/*
 * Applies the weekly cut rules as pure transitions. Each method returns a transition holding the
 * next Chapter3WeeklyCuts state and the effects it raised. OnWeekPass opens a Due cut, OnDayTick
 * marks overdue cuts Missed, and Pay settles a Due cut. The input state is never changed: updates
 * go into a new collection on a copied record, and a no-op returns the same state with no effects.
 */
namespace OrganizedCrime.Model;

public static class Chapter3WeeklyCutTransitions
{
    public static Chapter3WeeklyCutTransition OnWeekPass(Chapter3WeeklyCuts cuts, int weekIndex, int chapterDay, bool warehouseOwned)
    {
        if (cuts is null) throw new ArgumentNullException(nameof(cuts));
        if (weekIndex < 0) throw new ArgumentOutOfRangeException(nameof(weekIndex), "Chapter 3 cut week index was negative.");
        if (chapterDay < 0) throw new ArgumentOutOfRangeException(nameof(chapterDay), "Chapter 3 cut due day was negative.");

        // While the warehouse is not owned the week is not recorded, so a later pass with the same
        // index can still open that cut.
        if (!warehouseOwned)
        {
            return new Chapter3WeeklyCutTransition(cuts, Array.Empty<Chapter3WeeklyCutEffect>());
        }

        // Each week has at most one entry whatever its status, so repeated passes change nothing
        // and FindIndex's first match is the only match.
        if (cuts.Entries.Any(entry => entry.WeekIndex == weekIndex))
        {
            return new Chapter3WeeklyCutTransition(cuts, Array.Empty<Chapter3WeeklyCutEffect>());
        }

        // The cut falls due on the passing day and stays payable through chapterDay + GraceDays,
        // for example due on day 14 with grace until day 17 when GraceDays is 3.
        var due = new Chapter3WeeklyCut(
            weekIndex,
            Chapter3WeeklyCutTuning.CutAmount,
            chapterDay,
            chapterDay + Chapter3WeeklyCutTuning.GraceDays,
            Chapter3WeeklyCutStatus.Due);

        return new Chapter3WeeklyCutTransition(
            cuts with { Entries = cuts.Entries.Append(due).ToArray() },
            new Chapter3WeeklyCutEffect[] { new Chapter3WeeklyCutDueEffect(due) });
    }

    public static Chapter3WeeklyCutTransition OnDayTick(Chapter3WeeklyCuts cuts, int chapterDay)
    {
        if (cuts is null) throw new ArgumentNullException(nameof(cuts));
        // A tick at or before LastProcessedDay leaves both the entries and LastProcessedDay
        // unchanged.
        if (chapterDay <= cuts.LastProcessedDay)
        {
            return new Chapter3WeeklyCutTransition(cuts, Array.Empty<Chapter3WeeklyCutEffect>());
        }

        var entries = cuts.Entries.ToList();
        var effects = new List<Chapter3WeeklyCutEffect>();

        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            // The comparison is strict: with GraceUntilDay 17, a tick on day 17 leaves the cut Due
            // and a tick on day 18 marks it Missed; one tick can miss several cuts.
            if (entry.Status == Chapter3WeeklyCutStatus.Due && chapterDay > entry.GraceUntilDay)
            {
                entry = entry with { Status = Chapter3WeeklyCutStatus.Missed };
                entries[index] = entry;
                effects.Add(new Chapter3WeeklyCutMissedEffect(entry));
            }
        }

        return new Chapter3WeeklyCutTransition(cuts with { Entries = entries, LastProcessedDay = chapterDay }, effects);
    }

    public static Chapter3WeeklyCutTransition Pay(Chapter3WeeklyCuts cuts, int weekIndex, int chapterDay)
    {
        if (cuts is null) throw new ArgumentNullException(nameof(cuts));
        if (chapterDay < 0) throw new ArgumentOutOfRangeException(nameof(chapterDay), "Chapter 3 cut payment day was negative.");

        var entryIndex = FindIndex(cuts, weekIndex);
        if (entryIndex < 0)
        {
            return new Chapter3WeeklyCutTransition(cuts, Array.Empty<Chapter3WeeklyCutEffect>());
        }

        var existing = cuts.Entries[entryIndex];
        // Only Due cuts can be paid; Missed or Paid entries return the state unchanged, as does an
        // unknown week.
        if (existing.Status != Chapter3WeeklyCutStatus.Due)
        {
            return new Chapter3WeeklyCutTransition(cuts, Array.Empty<Chapter3WeeklyCutEffect>());
        }

        var paid = existing with { Status = Chapter3WeeklyCutStatus.Paid };
        var entries = cuts.Entries.ToList();
        entries[entryIndex] = paid;
        return new Chapter3WeeklyCutTransition(
            cuts with { Entries = entries },
            new Chapter3WeeklyCutEffect[] { new Chapter3WeeklyCutPaidEffect(paid) });
    }

    private static int FindIndex(Chapter3WeeklyCuts cuts, int weekIndex)
    {
        for (var index = 0; index < cuts.Entries.Count; index++)
        {
            if (cuts.Entries[index].WeekIndex == weekIndex)
            {
                return index;
            }
        }

        return -1;
    }
}
