using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Runtime;

/// <summary>
/// One slot in the player's inventory: an item id and how many of it the slot holds.
/// </summary>
public sealed record Chapter3BeatSlot(string Id, int Quantity);

/// <summary>
/// A snapshot of everything the knockout probe compares between two reads: the health
/// pair, vitality booleans, cash, the inventory as a whole, and the position, time, and
/// pursuit state. It is a data object, not a living handle into the game: the probe takes
/// one snapshot before the knockout and one after the revive, and the description lines
/// describe the diff between the two.
/// </summary>
/// <param name="Health">Current health, 0 to <paramref name="MaxHealth"/>.</param>
/// <param name="MaxHealth">Maximum health.</param>
/// <param name="IsAlive">Whether the player is alive right now.</param>
/// <param name="IsInvincible">The vitality invincibility flag.</param>
/// <param name="Cash">On-person cash.</param>
/// <param name="Bank">Banked cash counted alongside Cash.</param>
/// <param name="Slots">Every occupied inventory slot, in slot order.</param>
/// <param name="X">World x of the player.</param>
/// <param name="Y">World y of the player.</param>
/// <param name="Z">World z of the player.</param>
/// <param name="ElapsedDays">Elapsed in-game days.</param>
/// <param name="TimeText">The formatted clock, for a human-readable diff.</param>
/// <param name="Pursuit">Human-readable pursuit state.</param>
public sealed record Chapter3BeatSnapshot(
    float Health,
    float MaxHealth,
    bool IsAlive,
    bool IsInvincible,
    float Cash,
    float Bank,
    IReadOnlyList<Chapter3BeatSlot> Slots,
    float X,
    float Y,
    float Z,
    int ElapsedDays,
    string TimeText,
    string Pursuit)
{
    /// <summary>How many occupied slots this snapshot carries.</summary>
    public int SlotCount => Slots.Count;
}

/// <summary>
/// The pure core of the Chapter 3 QA knockout probe: the parse and the human-readable
/// descriptions. No game type is touched here; the caller reads the live game into a
/// <see cref="Chapter3BeatSnapshot"/>.
/// </summary>
public static class Chapter3BeatProbe
{
    /// <summary>
    /// How long the probe waits with no revive before it gives up and reports a timeout
    /// rather than hanging. A timeout is itself a verdict: it means the revive did not
    /// complete on its own.
    /// </summary>
    public const int KnockoutTimeoutSeconds = 60;

    /// <summary>Smallest accepted percent; 0 would be "do nothing".</summary>
    public const int MinHurtPercent = 1;

    /// <summary>Largest accepted percent.</summary>
    public const int MaxHurtPercent = 100;

    /// <summary>
    /// Parses the console's percent argument: whitespace is tolerated, the value must be an
    /// integer in [<see cref="MinHurtPercent"/>, <see cref="MaxHurtPercent"/>].
    /// </summary>
    public static bool TryParsePercent(string? text, out int percent)
    {
        // The out value is 0 on every refusal, so a caller that ignores the return sees 0, which
        // is below MinHurtPercent.
        percent = 0;
        // Null text reaches int.TryParse as null and fails, so a missing argument is rejected
        // rather than thrown on.
        if (!int.TryParse(text?.Trim(), out int value))
        {
            return false;
        }

        // Both bounds are inclusive: "1" and "100" pass, "0" and "101" are refused.
        if (value < MinHurtPercent || value > MaxHurtPercent)
        {
            return false;
        }

        percent = value;
        return true;
    }

    /// <summary>
    /// The snapshot as display lines, in stable order: health and vitality first, then the
    /// money line, the inventory line, the position, the time line, and the pursuit state.
    /// Each line is self-contained so an operator sees all of it without guessing which
    /// number is which.
    /// </summary>
    public static IReadOnlyList<string> DescribeSnapshot(Chapter3BeatSnapshot snapshot)
    {
        var lines = new List<string>();
        // Health is rounded to whole numbers, so 99.6 / 100 prints as "100 / 100" while the player
        // is still hurt.
        lines.Add($"health: {snapshot.Health:0} / {snapshot.MaxHealth:0} ({(snapshot.IsAlive ? "alive" : "dead")}, invincible {(snapshot.IsInvincible ? "on" : "off")})");
        lines.Add($"cash: ${snapshot.Cash:0}, bank: ${snapshot.Bank:0}");
        lines.Add(DescribeSlots(snapshot.Slots));
        // One decimal is enough to tell a teleport from standing still; 12.345 prints as 12.3.
        lines.Add($"position: ({snapshot.X:0.0}, {snapshot.Y:0.0}, {snapshot.Z:0.0})");
        lines.Add($"time: {snapshot.TimeText}, day {snapshot.ElapsedDays}");
        lines.Add("pursuit: " + snapshot.Pursuit);
        return lines;
    }

    /// <summary>
    /// One line describing the inventory: the slot count, then each slot's item id with its
    /// quantity, in slot order.
    /// </summary>
    public static string DescribeSlots(IReadOnlyList<Chapter3BeatSlot> slots)
    {
        // An empty inventory keeps the same "inventory:" prefix so every snapshot still yields
        // exactly six lines.
        if (slots.Count == 0)
        {
            return "inventory: 0 slots";
        }

        // Slots keep their given order here, unlike the diff, which sorts by id.
        string items = string.Join(", ", slots.Select(static slot => $"{slot.Id} x{slot.Quantity}"));
        return $"inventory: {slots.Count} slots ({items})";
    }

    /// <summary>
    /// The operator-facing verdict once the probe ends: whether the revive completed or
    /// timed out, where the player woke up, the before and after elapsed days (with the
    /// numeric delta), the before and after cash and bank, the per-item inventory diff, the
    /// post-run health, and whether the bill screen was observed.
    /// </summary>
    public static IReadOnlyList<string> DescribeDiff(Chapter3BeatSnapshot before, Chapter3BeatSnapshot after, bool billShown, bool timedOut)
    {
        // A negative day delta is shown as is; the format "+0;-0;+0" prints 3 as "+3", -2 as "-2"
        // and 0 as "+0".
        int daysDiff = after.ElapsedDays - before.ElapsedDays;
        // Cash diffs are floats rounded to whole units, so a change of 0.4 prints as "+0" even
        // though the values differ.
        float cashDiff = after.Cash - before.Cash;
        float bankDiff = after.Bank - before.Bank;
        return new[]
        {
            timedOut
                ? $"knockout timed out after {KnockoutTimeoutSeconds} s with no revive."
                : "knockout complete: the player revived through the native flow.",
            $"woke at ({after.X:0.0}, {after.Y:0.0}, {after.Z:0.0}) from ({before.X:0.0}, {before.Y:0.0}, {before.Z:0.0}).",
            $"time {before.TimeText} day {before.ElapsedDays} -> {after.TimeText} day {after.ElapsedDays} ({daysDiff:+0;-0;+0} days).",
            $"cash ${before.Cash:0} -> ${after.Cash:0} ({cashDiff:+0;-0;+0}), bank ${before.Bank:0} -> ${after.Bank:0} ({bankDiff:+0;-0;+0}).",
            $"inventory: {DescribeInventoryChange(before.Slots, after.Slots)}",
            $"health after: {after.Health:0} / {after.MaxHealth:0} ({(after.IsAlive ? "alive" : "dead")}).",
            $"bill screen showed: {(billShown ? "yes" : "no")}."
        };
    }

    /// <summary>
    /// The inventory diff as one line: the before->after slot counts plus every item id whose
    /// summed quantity changed, or <c>"unchanged"</c> when nothing moved. Items in id order,
    /// because an unsorted dictionary walk reads as noise in a test log.
    /// </summary>
    public static string DescribeInventoryChange(IReadOnlyList<Chapter3BeatSlot> before, IReadOnlyList<Chapter3BeatSlot> after)
    {
        // Slots are summed per id so a stack split across two slots (5 and 3) compares as one
        // total of 8 and does not show up as a change.
        Dictionary<string, int> beforeTotals = before.GroupBy(static slot => slot.Id).ToDictionary(static group => group.Key, static group => group.Sum(static slot => slot.Quantity));
        Dictionary<string, int> afterTotals = after.GroupBy(static slot => slot.Id).ToDictionary(static group => group.Key, static group => group.Sum(static slot => slot.Quantity));

        var changes = new List<string>();
        // The union covers ids that appeared or vanished; the missing side reads as 0, so a lost
        // item shows "Id 4 -> 0".
        foreach (string id in beforeTotals.Keys.Union(afterTotals.Keys).OrderBy(static id => id, System.StringComparer.Ordinal))
        {
            beforeTotals.TryGetValue(id, out int beforeQuantity);
            afterTotals.TryGetValue(id, out int afterQuantity);
            // Ordinal sorting keeps the order identical across machines and cultures, so two logs
            // diff line for line.
            if (beforeQuantity != afterQuantity)
            {
                changes.Add($"{id} {beforeQuantity} -> {afterQuantity}");
            }
        }

        // "Unchanged" means equal per-id totals only; items that moved between slots, or a slot
        // count that changed, are not reported.
        if (changes.Count == 0)
        {
            // With no quantity change only the before count is shown.
            return $"{before.Count} slots, unchanged";
        }

        return $"{before.Count} -> {after.Count} slots ({string.Join(", ", changes)})";
    }

    /// <summary>
    /// The documented trigger names, for the console output.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownTriggers = new[]
    {
        "Punch",
        "Shoot",
        "Nod",
        "GrabItem"
    };
}
