/*
 * Defines the raid records and the checks around a police raid. A journal freezes a plan of
 * storage-slot removals under a budget of a quarter of the site's units, and it checks the order,
 * totals and progress of that plan. A presence classifier turns a census of players into Unknown,
 * Inside, Near or Clear. A tracker then counts how long a site code stays Clear on the server
 * clock before a raid is allowed.
 */
namespace OrganizedCrime.Model;

internal readonly record struct Chapter3RaidSlotIdentity(Guid StorageGuid, int SlotIndex);

internal sealed record Chapter3RaidJournal(string Id, string SiteCode, string SiteName, double StartMinutes, double DeadlineMinutes,
    long TotalUnits, long Budget, IReadOnlyList<Chapter3RaidRemoval> Slots, bool Completed = false, bool CoolingApplied = false, string? NoticeReceipt = null)
{
    /// <summary>
    /// Counts every planned slot, whatever its state.
    /// </summary>
    internal long PlannedUnits => Slots.Sum(s => s.Take.Units);
    /// <summary>
    /// Counts only confirmed removals, so pending slots never appear in the notice text.
    /// </summary>
    internal long ActualUnits => Slots.Where(s => s.State == Chapter3RaidRemovalState.Confirmed).Sum(s => s.Take.Units);
    internal string NoticeCorrelation(string playerId) => Chapter3PresentationReceipt.Correlation(playerId, "raid-" + Id);
    internal string NoticeText => $"Police hit {SiteName}. They took {ActualUnits} units.";

    /// <summary>
    /// Records compare list properties by reference, so this override compares Slots element by
    /// element with SequenceEqual.
    /// </summary>
    public bool Equals(Chapter3RaidJournal? other)
        => other is not null && Id == other.Id && SiteCode == other.SiteCode && SiteName == other.SiteName && StartMinutes == other.StartMinutes
            && DeadlineMinutes == other.DeadlineMinutes && TotalUnits == other.TotalUnits && Budget == other.Budget && Slots.SequenceEqual(other.Slots)
            && Completed == other.Completed && CoolingApplied == other.CoolingApplied && NoticeReceipt == other.NoticeReceipt;

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id); hash.Add(SiteCode); hash.Add(SiteName); hash.Add(StartMinutes); hash.Add(DeadlineMinutes); hash.Add(TotalUnits); hash.Add(Budget);
        // Hashes slots in order, matching the element-wise Equals so equal journals hash equally.
        foreach (var slot in Slots) hash.Add(slot);
        hash.Add(Completed); hash.Add(CoolingApplied); hash.Add(NoticeReceipt);
        return hash.ToHashCode();
    }

    internal void Validate()
    {
        // The budget uses integer division, so 10 total units give a budget of 2, and 3 units give
        // 0.
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(SiteCode) || string.IsNullOrWhiteSpace(SiteName) || Slots is null || Slots.Count == 0
            || !Chapter3Sweep.ValidMinutes(StartMinutes) || !Chapter3Sweep.ValidMinutes(DeadlineMinutes) || DeadlineMinutes <= StartMinutes
            || TotalUnits < 1 || Budget != TotalUnits / 4)
            throw new ArgumentException("Invalid raid identity, interval or frozen budget.");
        var ids = new HashSet<Chapter3RaidSlotIdentity>(); string? last = null; long actual = 0; int pending = 0;
        foreach (var s in Slots)
        {
            // Units must split evenly into packages: 12 units in 3 packages passes, 10 in 3
            // throws. Adding to ids rejects a repeated storage/slot identity.
            if (s?.Take is not { } take || take.Identity.StorageGuid == Guid.Empty || take.Identity.SlotIndex < 0 || !ids.Add(take.Identity) || string.IsNullOrWhiteSpace(take.Fingerprint)
                || take.Packages < 1 || take.PreQuantity < take.Packages || take.Units < take.Packages || take.Units % take.Packages != 0
                || (s.PreFingerprintTotal is { } total && total < take.PreQuantity) || !Enum.IsDefined(s.State))
                throw new ArgumentException("Invalid raid slot receipt.");
            // Padding the index to ten digits keeps ordinal string order equal to numeric order,
            // so slot 9 ("0000000009") sorts before slot 10.
            var orderKey = $"{take.Identity.StorageGuid:D}/{take.Identity.SlotIndex:D10}";
            // Keys must strictly increase, which also rejects equal keys.
            if (last is not null && StringComparer.Ordinal.Compare(last, orderKey) >= 0) throw new ArgumentException("Raid slots must retain frozen GUID/slot order.");
            last = orderKey;
            // This running sum covers all slots, not only confirmed ones. It is written as a
            // subtraction: with a budget of 5, 3 units already used and a slot of 3, the check 3 >
            // 2 throws.
            if (take.Units > Budget - actual) throw new ArgumentException("Raid plan exceeds its budget.");
            actual += take.Units; if (s.State == Chapter3RaidRemovalState.Pending) pending++;
        }
        foreach (var group in Slots.GroupBy(s => (s.Take.Identity.StorageGuid, s.Take.Fingerprint)))
        {
            // Within one storage and fingerprint, pending and confirmed slots must report a single
            // shared pre-total. The packages of every slot in the group, of any state, must not
            // exceed it.
            var totals = group.Where(s => s.State is Chapter3RaidRemovalState.Pending or Chapter3RaidRemovalState.Confirmed).Select(s => s.PreFingerprintTotal!.Value).Distinct().ToArray();
            if (totals.Length > 1 || (totals.Length == 1 && group.Sum(s => s.Take.Packages) > totals[0])) throw new ArgumentException("Invalid raid fingerprint total.");
        }
        // Allows at most one pending slot. Cooling needs confirmed units, and a notice receipt
        // needs completion, confirmed units and non-blank text.
        if (pending > 1 || (CoolingApplied && ActualUnits == 0) || (NoticeReceipt is not null && (!Completed || ActualUnits == 0 || string.IsNullOrWhiteSpace(NoticeReceipt))))
            throw new ArgumentException("Invalid raid progress or notice receipt.");
    }
}

/// <summary>Pure, defensive absence classifier: only a trustworthy complete empty Inside census may permit removal.</summary>
internal static class Chapter3RaidOccupancy
{
    internal const double NearMetres = 50;
    /// <summary>
    /// A census is supported only when each count is exactly one.
    /// </summary>
    internal static bool SupportsCensus(int registryCount, int connectionCount, int lobbyCount) => registryCount == 1 && connectionCount == 1 && lobbyCount == 1;
    internal static Chapter3RaidPresence Classify(bool censusKnown, IReadOnlyList<Chapter3RaidPlayer> players, bool hqInside = false, bool hqTransition = false)
    {
        // Checks run in priority order, Unknown before Inside before Near. An empty player list
        // gives Unknown, never Clear.
        if (!censusKnown || hqTransition || players.Count == 0 || players.Any(p => !p.Known || !double.IsFinite(p.EntranceDistance) || p.EntranceDistance < 0)) return Chapter3RaidPresence.Unknown;
        if (hqInside || players.Any(p => p.CurrentPropertyMatches || p.InsideBounds)) return Chapter3RaidPresence.Inside;
        // A player at exactly 50 metres counts as Near.
        return players.Any(p => p.EntranceDistance <= NearMetres) ? Chapter3RaidPresence.Near : Chapter3RaidPresence.Clear;
    }
}

internal sealed record Chapter3RaidPlayer(bool Known, bool CurrentPropertyMatches, bool InsideBounds, double EntranceDistance);
internal sealed record Chapter3RaidAway(Chapter3RaidPresence Presence, double AwayMinutes, bool CanRaid);

/// <summary>Server-clock continuity only; non-clear presence or an untrustworthy observation breaks it.</summary>
internal sealed class Chapter3RaidAwayTracker
{
    internal const double RequiredMinutes = 10;
    private readonly Dictionary<string, (double Start, double Last)> _away = new(StringComparer.Ordinal);
    internal Chapter3RaidAway Observe(string code, double? minutes, Chapter3RaidPresence presence)
    {
        // Any presence other than Clear, or a bad clock value, drops the streak. Only a missing,
        // non-finite or negative minute reports Unknown; otherwise the given presence is returned.
        if (minutes is not { } now || !double.IsFinite(now) || now < 0 || presence != Chapter3RaidPresence.Clear)
        { _away.Remove(code); return new(minutes is null || !double.IsFinite(minutes.Value) || minutes < 0 ? Chapter3RaidPresence.Unknown : presence, 0, false); }
        // Restarts the streak on a first sighting, on a clock that went backwards, or on a gap
        // over one minute. For example, last 5 and now 6.5 restart at 6.5.
        if (!_away.TryGetValue(code, out var entry) || now < entry.Last || now - entry.Last > 1) entry = (now, now);
        // For example, a start of 0 and now of 10 give 10 elapsed minutes, so CanRaid is true.
        _away[code] = (entry.Start, now); var elapsed = now - entry.Start; return new(presence, elapsed, elapsed >= RequiredMinutes);
    }
    /// <summary>
    /// Forgets streaks for codes missing from the given set.
    /// </summary>
    internal void Retain(IReadOnlySet<string> codes) { foreach (var stale in _away.Keys.Where(code => !codes.Contains(code)).ToArray()) _away.Remove(stale); }
    internal void Reset() => _away.Clear();
}
