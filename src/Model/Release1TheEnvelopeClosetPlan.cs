using System.Globalization;

namespace OrganizedCrime.Model;

/// <summary>
/// The cash balance read from one closet slot.
/// </summary>
public sealed record Release1TheEnvelopeCashSlot(int SlotIndex, double Balance);

/// <summary>
/// One planned decrement: the slot and its balance before and after. Keeping both lets a resumed
/// run tell an applied decrement (post seen) from one never made (pre seen).
/// </summary>
public sealed record Release1TheEnvelopePlannedSlot(int SlotIndex, double PreBalance, double PostBalance);

/// <summary>
/// Which closet slots give up how much cash for one payment. The plan is saved as text before the
/// first decrement, so a reload resumes the same plan instead of building a new one.
/// </summary>
public sealed record Release1TheEnvelopeClosetPlan(
    string ClosetGuid,
    IReadOnlyList<Release1TheEnvelopePlannedSlot> Slots)
{
    private const string Version = "v1";

    public double ConsumedAmount => Slots.Sum(s => s.PreBalance - s.PostBalance);

    /// <summary>
    /// Takes cash from the slots in slot order until the amount is covered. False when the amount
    /// is not positive, a slot is read twice, or the cash is short.
    /// </summary>
    public static bool TryBuild(
        IReadOnlyList<Release1TheEnvelopeCashSlot> cash,
        string closetGuid,
        int amount,
        out Release1TheEnvelopeClosetPlan plan)
    {
        plan = null!;
        if (cash is null || string.IsNullOrWhiteSpace(closetGuid) || amount <= 0
            || cash.Any(s => s is null || s.SlotIndex < 0 || !double.IsFinite(s.Balance) || s.Balance < 0d)
            || cash.Select(s => s.SlotIndex).Distinct().Count() != cash.Count)
            return false;
        double remaining = amount;
        var slots = new List<Release1TheEnvelopePlannedSlot>();
        foreach (var slot in cash.Where(s => s.Balance > 0d).OrderBy(s => s.SlotIndex))
        {
            if (remaining <= 0d)
                break;
            double take = Math.Min(slot.Balance, remaining);
            slots.Add(new Release1TheEnvelopePlannedSlot(slot.SlotIndex, slot.Balance, slot.Balance - take));
            remaining -= take;
        }
        if (remaining > 0d)
            return false;
        plan = new Release1TheEnvelopeClosetPlan(closetGuid, slots);
        return true;
    }

    /// <summary>
    /// v1|closet|slot:pre:post;slot:pre:post, with invariant numbers so the text reads the same
    /// on every machine.
    /// </summary>
    public string Serialize()
        => string.Join("|", Version, ClosetGuid, string.Join(";", Slots.Select(s => string.Join(":",
            s.SlotIndex.ToString(CultureInfo.InvariantCulture),
            s.PreBalance.ToString("R", CultureInfo.InvariantCulture),
            s.PostBalance.ToString("R", CultureInfo.InvariantCulture)))));

    /// <summary>
    /// False for null or malformed text, a plan for another closet, a repeated slot, or a slot
    /// whose balance would rise or go negative.
    /// </summary>
    public static bool TryParse(string? text, string closetGuid, out Release1TheEnvelopeClosetPlan plan)
    {
        plan = null!;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var parts = text.Split('|');
        if (parts.Length != 3 || parts[0] != Version || !string.Equals(parts[1], closetGuid, StringComparison.Ordinal)
            || parts[2].Length == 0)
            return false;
        var slots = new List<Release1TheEnvelopePlannedSlot>();
        foreach (var item in parts[2].Split(';'))
        {
            var fields = item.Split(':');
            if (fields.Length != 3
                || !int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out int index)
                || !double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double pre)
                || !double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double post)
                || !double.IsFinite(pre) || !double.IsFinite(post) || post < 0d || post >= pre
                || slots.Any(s => s.SlotIndex == index))
                return false;
            slots.Add(new Release1TheEnvelopePlannedSlot(index, pre, post));
        }
        plan = new Release1TheEnvelopeClosetPlan(closetGuid, slots);
        return true;
    }
}

/// <summary>
/// The cash read from one closet's slots; Readable is false when any of its cash reads failed.
/// </summary>
public sealed record Release1TheEnvelopeClosetCash(
    string ClosetGuid,
    bool Readable,
    IReadOnlyList<Release1TheEnvelopeCashSlot> Slots);

/// <summary>
/// Whether the cash for a payment sits in exactly one readable closet of a ready hold room, and
/// whether it covers the amount. Cash found in several closets is Spread, so a plan never draws
/// from two closets.
/// </summary>
public static class Release1TheEnvelopeClosetClassifier
{
    public static Release1TheEnvelopeClosetObservation Classify(
        Release1HoldRoomSnapshot? room,
        IReadOnlyList<Release1TheEnvelopeClosetCash> cash,
        int expectedClosetCount,
        int amount,
        out string? holdingClosetGuid,
        out double total)
    {
        holdingClosetGuid = null;
        total = 0d;
        if (room is null || room.Readiness != Release1HoldRoomReadiness.Ready
            || room.Closets.Count != expectedClosetCount)
            return Release1TheEnvelopeClosetObservation.RoomNotReady;
        if (cash is null || cash.Count != room.Closets.Count
            || cash.Any(c => c is null || !c.Readable
                || !room.Closets.Any(closet => string.Equals(closet.ClosetGuid, c.ClosetGuid, StringComparison.Ordinal))))
            return Release1TheEnvelopeClosetObservation.ClosetUnreadable;
        var holding = cash.Where(c => c.Slots.Sum(s => s.Balance) > 0d).ToArray();
        if (holding.Length == 0)
            return Release1TheEnvelopeClosetObservation.NoCash;
        if (holding.Length > 1)
            return Release1TheEnvelopeClosetObservation.Spread;
        holdingClosetGuid = holding[0].ClosetGuid;
        total = holding[0].Slots.Sum(s => s.Balance);
        return total >= amount
            ? Release1TheEnvelopeClosetObservation.Sufficient
            : Release1TheEnvelopeClosetObservation.Shortfall;
    }
}
