/*
 * Builds a read-only text report of raid sites for the host, without removing anything. `Read`
 * loads the site list from the world (the polling variant only when called from `Poll`) and then
 * rebuilds `_occupancy` from the away tracker for every site code in that list. `Preview` lists
 * each site in code order with its occupancy, picks a site, and prints the planner's takes for it.
 * A non-host world, duplicate codes or any exception resets the tracker, occupancy and world
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Chapter3;

internal sealed class Chapter3RaidPreview
{
    private readonly IChapter3RaidWorld _world;
    private readonly Func<double?> _minutes;
    private readonly Func<Chapter3State> _state;
    private readonly Chapter3RaidAwayTracker _tracker = new();
    /// <summary>
    /// Rebuilt on each successful `Read`, so its keys are exactly the codes of the latest stock,
    /// which lets `Preview` index it without a lookup check.
    /// </summary>
    private readonly Dictionary<string, Chapter3RaidAway> _occupancy = new(StringComparer.Ordinal);

    internal Chapter3RaidPreview(IChapter3RaidWorld world, Func<double?> minutes,
        Func<Chapter3State> state)
    {
        _world = world;
        _minutes = minutes;
        _state = state;
    }

    internal void Reset()
    {
        _tracker.Reset();
        _occupancy.Clear();
        // World reset failures are swallowed so that `Reset` can be called from the catch blocks
        // below without throwing again.
        try
        {
            _world.Reset();
        }
        catch
        {
        }
    }

    internal void Poll() => Read(poll: true);

    private IReadOnlyList<Chapter3RaidSite>? Read(bool poll = false)
    {
        try
        {
            // A non-host clears all tracking, so away times start fresh if this side later becomes
            // host.
            if (!_world.IsHost)
            {
                Reset();
                return null;
            }

            var minutes = _minutes();
            var exclusions = Chapter3RaidExclusions.From(_state());
            // Only `Poll` passes the current minutes to the world; plain reads pass just the
            // exclusions.
            var stock = poll && _world is IChapter3RaidPollingWorld polling
                ? polling.ReadForPoll(exclusions, minutes)
                : _world.Read(exclusions);
            var codes = new HashSet<string>(stock.Select(s => s.Code), StringComparer.Ordinal);
            // Duplicate codes make the set smaller than the list (three sites sharing two codes
            // give 2 against 3); occupancy is keyed by code, so the whole read is abandoned.
            if (codes.Count != stock.Count)
            {
                Reset();
                return null;
            }
            // Drops tracker entries for sites that vanished before observing the remaining ones.
            _tracker.Retain(codes);
            _occupancy.Clear();
            foreach (var site in stock)
            {
                _occupancy[site.Code] = _tracker.Observe(site.Code, minutes, site.Presence);
            }
            return stock;
        }
        catch
        {
            Reset();
            return null;
        }
    }

    internal IReadOnlyList<string> Preview(string? code)
    {
        try
        {
            if (!_world.IsHost)
            {
                Reset();
                return new[] { "raid preview refused: host only." };
            }
            var stock = Read();
            if (stock is null)
            {
                return new[] { "raid preview: storage/census unavailable; unknown, blocked." };
            }
            var lines = new List<string>
            {
                "raid preview (read only; nothing removed):"
            };
            foreach (var site in stock.OrderBy(s => s.Code, StringComparer.Ordinal))
            {
                var occupancy = _occupancy[site.Code];
                // Sites whose stock could not be read show "unknown" rather than a count of zero.
                var eligible = site.StockKnown ? site.TotalUnits.ToString(CultureInfo.InvariantCulture)
                    : "unknown";
                lines.Add($"site={site.Code} ({site.Name}) eligible units={eligible}; " +
                    $"occupancy={occupancy.Presence.ToString().ToLowerInvariant()}; " +
                    $"away minutes={occupancy.AwayMinutes.ToString("0.##", CultureInfo.InvariantCulture)}; " +
                    $"clear={occupancy.CanRaid}");
            }
            // With no code, the planner chooses; otherwise the match ignores case. If two codes
            // differ only by case, `SingleOrDefault` throws and the catch reports unavailable.
            var chosen = code is null ? Chapter3RaidPlanner.Pick(stock)
                : stock.SingleOrDefault(s => s.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
            if (chosen is null)
            {
                lines.Add(code is null ? "picked=none; no eligible product." : "raid preview: unknown site '" + code + "'.");
                return lines;
            }
            lines.Add($"picked={chosen.Code}; occupancy gate=" +
                (_occupancy[chosen.Code].CanRaid ? "clear" : "blocked"));
            var plan = Chapter3RaidPlanner.Plan(chosen);
            if (plan is null)
            {
                lines.Add("plan=none; no removable whole package or stock unknown; no cooldown.");
                return lines;
            }
            lines.Add($"total units={plan.TotalUnits}; budget={plan.Budget}; planned units={plan.PlannedUnits}");
            foreach (var take in plan.Takes)
            {
                lines.Add($"storage={take.Identity.StorageGuid:D}; slot={take.Identity.SlotIndex}; " +
                    $"fingerprint={take.Fingerprint}; pre={take.PreQuantity}; packages={take.Packages}; units={take.Units}");
            }
            return lines;
        }
        catch
        {
            Reset();
            return new[] { "raid preview: storage/census unavailable; unknown, blocked." };
        }
    }
}
