/*
 * Remembers, per clone and per problem tag, how many times a problem was seen, and passes only the
 * first sighting to the warn callback. Status and CombatStatus summarise those counts for one
 * clone. Problems turns a dependency status string into the problem tags that Observe expects.
 */
namespace OrganizedCrime.Runtime.Police
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>Per-clone dependency warning memory plus non-secret status output.</summary>
    internal sealed class OcOfficerDependencyWarnings
    {
        /// <summary>
        /// The serial is part of the key, so a reused pointer with a different serial starts fresh
        /// counts.
        /// </summary>
        private readonly Dictionary<(long Pointer, int Serial, string Problem), long> _counts =
            new Dictionary<(long, int, string), long>();

        internal void Reset()
        {
            _counts.Clear();
        }

        internal void Observe(OcOfficerCloneRef clone, IEnumerable<string> problems, Action<string> warn)
        {
            // Duplicates within one call are counted once.
            foreach (var problem in problems.Distinct(StringComparer.Ordinal))
            {
                var key = (clone.Pointer, clone.Serial, problem);
                // An absent key reads as 0, which marks a first sighting.
                var count = _counts.GetValueOrDefault(key);
                // The count is stored before warning, so a throwing warn still leaves the problem
                // recorded and silenced.
                _counts[key] = count + 1;
                if (count != 0)
                {
                    continue;
                }

                try
                {
                    warn(problem);
                }
                catch
                {
                    // Warnings are informational only.
                }
            }
        }

        internal string Status(OcOfficerCloneRef clone)
        {
            var rows = _counts
                .Where(pair => pair.Key.Pointer == clone.Pointer && pair.Key.Serial == clone.Serial)
                .ToArray();
            // warnings counts distinct problems and observations totals their counts. Seen 3 times
            // and 1 time gives "warnings=2; observations=4".
            return $"dependency warnings={rows.Length}; observations={rows.Sum(pair => pair.Value)}";
        }

        internal string CombatStatus(OcOfficerCloneRef clone)
        {
            var rows = _counts
                .Where(pair =>
                    pair.Key.Pointer == clone.Pointer &&
                    pair.Key.Serial == clone.Serial &&
                    pair.Key.Problem.StartsWith("combat.", StringComparison.Ordinal))
                .ToArray();
            return $"combat warnings={rows.Length}; observations={rows.Sum(pair => pair.Value)}";
        }

        internal static IEnumerable<string> Problems(string status)
        {
            // An ok status yields no problems.
            if (status.StartsWith("dependencies: ok;", StringComparison.Ordinal))
            {
                return Array.Empty<string>();
            }

            const string Marker = "missing=";
            var index = status.IndexOf(Marker, StringComparison.Ordinal);
            if (index < 0)
            {
                // Without a missing= list, the whole status string is treated as one problem.
                return new[] { status };
            }

            var tail = status[(index + Marker.Length)..];
            // Takes the text after "missing=" up to the next ';' and splits it on commas.
            // "…missing=avatar,movement.agent; x" gives ["avatar", "movement.agent"].
            return tail.Split(';')[0].Split(',', StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
