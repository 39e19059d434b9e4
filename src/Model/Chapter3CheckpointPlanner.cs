/*
 * Picks an owned property code to target, and the checkpoint spots and native sites nearest a
 * target point. Both static methods keep no state and break ties by ordinal string comparison, so
 * the same input always gives the same output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

public static class Chapter3CheckpointPlanner
{
    public static string? PickTarget(
        IReadOnlyList<Chapter3CheckpointScoredProperty> owned,
        string? lastVisitedCode)
    {
        var entries = new List<(string Code, int Score)>();
        foreach (var property in owned)
        {
            // Nulls and blank codes are skipped, and negative counts clamp to zero, so 2 employees
            // and -4 stations score 2.
            if (property is null || string.IsNullOrWhiteSpace(property.Code))
                continue;
            entries.Add((
                property.Code,
                Math.Max(0, property.Employees) + Math.Max(0, property.Stations)));
        }

        if (entries.Count == 0)
            return null;

        var best = entries.Max(static entry => entry.Score);
        // Only a unique positive top score wins outright; A=3 with B=3, or all scores zero, falls
        // through.
        if (best > 0 && entries.Count(entry => entry.Score == best) == 1)
            return entries.Single(entry => entry.Score == best).Code;
        // Next, the last visited code is kept if it is still owned, even when it scored below the
        // best.
        if (!string.IsNullOrWhiteSpace(lastVisitedCode) &&
            entries.Any(entry => string.Equals(entry.Code, lastVisitedCode, StringComparison.Ordinal)))
        {
            return lastVisitedCode;
        }

        // Otherwise the ordinally smallest code of all entries wins: A=3, B=3 and no last visit
        // give A.
        return entries
            .Select(static entry => entry.Code)
            .OrderBy(static code => code, StringComparer.Ordinal)
            .First();
    }

    public static Chapter3CheckpointActiveSet ActiveSet(
        float targetX,
        float targetZ,
        LocalPressureTier tier,
        bool isProtected,
        IReadOnlyList<Chapter3CheckpointSpot> spots,
        IReadOnlyList<Chapter3CheckpointNativeSite> natives)
    {
        var empty = new Chapter3CheckpointActiveSet(Array.Empty<string>(), null);
        // A protected target, or a tier other than Watched or Critical, gets no spots and no
        // native site.
        if (isProtected || tier is not LocalPressureTier.Watched and not LocalPressureTier.Critical)
            return empty;

        // Spots rank by squared X/Z distance, which orders like true distance without a square
        // root; Critical keeps the three nearest, Watched one.
        int keep = tier == LocalPressureTier.Critical ? 3 : 1;
        var active = spots
            .Where(static spot => spot is not null && !string.IsNullOrWhiteSpace(spot.Label))
            .Select(spot => (
                Label: spot.Label,
                DistanceSquared: DistanceSquared(spot.X, spot.Z, targetX, targetZ)))
            .OrderBy(entry => entry.DistanceSquared)
            .ThenBy(entry => entry.Label, StringComparer.Ordinal)
            .Take(keep)
            .Select(entry => entry.Label)
            .ToList();

        // Only the single nearest labelled native site is chosen, or null when there is none.
        var native = natives
            .Where(static site => site is not null && !string.IsNullOrWhiteSpace(site.Label))
            .Select(site => (
                Label: site.Label,
                DistanceSquared: DistanceSquared(site.X, site.Z, targetX, targetZ)))
            .OrderBy(entry => entry.DistanceSquared)
            .ThenBy(entry => entry.Label, StringComparer.Ordinal)
            .Select(entry => entry.Label)
            .FirstOrDefault();
        return new Chapter3CheckpointActiveSet(active, native);
    }

    private static double DistanceSquared(float x, float z, float targetX, float targetZ)
    {
        double dx = (double)x - targetX;
        double dz = (double)z - targetZ;
        return dx * dx + dz * dz;
    }
}
