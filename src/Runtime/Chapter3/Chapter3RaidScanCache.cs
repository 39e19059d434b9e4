/*
 * Caches one stock scan per site code and applies the current exclusions and presence on every
 * read. Because filtering happens after the cache, changed exclusions take effect without a
 * rescan. A cached scan is reused until a forced read, a changed identity, a clock that moved
 * backwards, or a move into a new hour (minutes divided by 60).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Chapter3;

internal sealed class Chapter3RaidScanCache
{
    private readonly Dictionary<string, Entry> _stock = new(StringComparer.Ordinal);

    /// <summary>
    /// The code's entry is replaced with the set this scan filled; if `scan` throws, the old set
    /// stays.
    /// </summary>
    internal static T ScanGuids<T>(Dictionary<string, HashSet<Guid>> cache, string code,
        Func<HashSet<Guid>, T> scan)
    {
        var scanned = new HashSet<Guid>();
        var result = scan(scanned);
        cache[code] = scanned;
        return result;
    }

    internal void Reset() => _stock.Clear();

    internal Chapter3RaidSite Read(string code, long identity, double? minutes, bool force,
        Func<Chapter3RaidSite> scan, Chapter3RaidPresence presence,
        Chapter3RaidExclusions exclusions)
    {
        // Without valid minutes, nothing is cached. A forced read scans directly and lets
        // exceptions escape; otherwise an unknown, empty site is returned.
        if (minutes is not { } now || !Chapter3Sweep.ValidMinutes(now))
        {
            _stock.Remove(code);
            return force ? Filter(scan(), presence, exclusions)
                : new Chapter3RaidSite(code, code, false, Array.Empty<Chapter3RaidSlot>(), presence);
        }
        // A scan cached at minute 119.5 is replaced at 120.2, because the hour buckets are 1 and
        // 2. One cached at 120.2 is still reused at 150.
        if (force || !_stock.TryGetValue(code, out var entry) || entry.Identity != identity ||
            now < entry.Minute || Math.Floor(now / 60) != Math.Floor(entry.Minute / 60))
        {
            Chapter3RaidSite? readSite;
            try
            {
                readSite = scan();
            }
            catch
            {
                // A failed scan is cached as unknown, so it is not retried until the entry is
                // invalidated.
                readSite = new Chapter3RaidSite(code, code, false,
                    Array.Empty<Chapter3RaidSlot>(), presence);
            }
            entry = new Entry(identity, now, readSite);
            _stock[code] = entry;
        }
        return Filter(entry.Stock, presence, exclusions);
    }

    private static Chapter3RaidSite Filter(Chapter3RaidSite site, Chapter3RaidPresence presence,
        Chapter3RaidExclusions exclusions) => new(site.Code, site.Name, site.StockKnown,
        site.Slots.Where(slot => Chapter3RaidEligibility.Allows(slot, exclusions)).ToArray(), presence);

    internal void Retain(IReadOnlySet<string> codes)
    {
        foreach (var code in _stock.Keys.Where(code => !codes.Contains(code)).ToArray())
        {
            _stock.Remove(code);
        }
    }

    private sealed record Entry(long Identity, double Minute, Chapter3RaidSite? Stock);
}
