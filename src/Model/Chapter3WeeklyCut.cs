/*
 * Models weekly cuts, each with a week index, amount, due day, grace day and status. A collection
 * record holds the cuts with the last processed day. Effect records report a cut becoming due,
 * paid or missed, and a transition record pairs the updated collection with the effects it
 * produced. `Validate` on the collection checks every entry and rejects repeated week indexes.
 */
namespace OrganizedCrime.Model;

public sealed record Chapter3WeeklyCut(
    int WeekIndex,
    int Amount,
    int DueDay,
    int GraceUntilDay,
    Chapter3WeeklyCutStatus Status)
{
    public void Validate()
    {
        if (WeekIndex < 0) throw new ArgumentException("Chapter 3 cut week index was negative.", nameof(WeekIndex));
        if (Amount < 0) throw new ArgumentException("Chapter 3 cut amount was negative.", nameof(Amount));
        if (DueDay < 0) throw new ArgumentException("Chapter 3 cut due day was negative.", nameof(DueDay));
        // A grace day equal to the due day is allowed, meaning no grace period.
        if (GraceUntilDay < DueDay) throw new ArgumentException("Chapter 3 cut grace day was before its due day.", nameof(GraceUntilDay));
        // Casting an out-of-range integer to the enum compiles, so `IsDefined` is what catches
        // unknown statuses.
        if (!Enum.IsDefined(typeof(Chapter3WeeklyCutStatus), Status))
            throw new ArgumentException($"Chapter 3 cut status was unknown: {(int)Status}.", nameof(Status));
    }
}

public sealed record Chapter3WeeklyCuts(IReadOnlyList<Chapter3WeeklyCut> Entries, int LastProcessedDay)
{
    /// <summary>
    /// -1 marks that no day has been processed yet, and it is the lowest value `Validate` accepts.
    /// </summary>
    public static Chapter3WeeklyCuts Empty => new(Array.Empty<Chapter3WeeklyCut>(), -1);

    /// <summary>
    /// Record equality would compare the list by reference, so this compares the entries one by one
    /// in order; the same cuts in a different order are not equal.
    /// </summary>
    public bool Equals(Chapter3WeeklyCuts? other) =>
        (object?)other != null && Entries.SequenceEqual(other.Entries) && LastProcessedDay == other.LastProcessedDay;

    public override int GetHashCode()
    {
        // The hash walks the entries in the same order that `Equals` compares them, so equal
        // collections give equal hashes.
        var hash = default(HashCode);
        foreach (var entry in Entries) hash.Add(entry);
        hash.Add(LastProcessedDay);
        return hash.ToHashCode();
    }

    public void Validate()
    {
        if (Entries == null) throw new ArgumentException("Chapter 3 cut entries were missing.", nameof(Entries));
        // Week indexes must be unique, but the order of entries is not checked.
        var seenWeeks = new HashSet<int>();
        foreach (var entry in Entries)
        {
            if (entry == null) throw new ArgumentException("Chapter 3 cut entry was missing.", nameof(Entries));
            entry.Validate();
            if (!seenWeeks.Add(entry.WeekIndex))
                throw new ArgumentException($"Chapter 3 cut week index was duplicated: {entry.WeekIndex}.", nameof(Entries));
        }

        if (LastProcessedDay < -1) throw new ArgumentException("Chapter 3 cuts last processed day was invalid.", nameof(LastProcessedDay));
    }
}

public abstract record Chapter3WeeklyCutEffect;
/// <summary>
/// Each effect carries the cut it concerns, so consumers can read the amount and days without
/// looking them up again.
/// </summary>
public sealed record Chapter3WeeklyCutDueEffect(Chapter3WeeklyCut Cut) : Chapter3WeeklyCutEffect;
public sealed record Chapter3WeeklyCutPaidEffect(Chapter3WeeklyCut Cut) : Chapter3WeeklyCutEffect;
public sealed record Chapter3WeeklyCutMissedEffect(Chapter3WeeklyCut Cut) : Chapter3WeeklyCutEffect;

public sealed record Chapter3WeeklyCutTransition(
    Chapter3WeeklyCuts Cuts,
    IReadOnlyList<Chapter3WeeklyCutEffect> Effects);
