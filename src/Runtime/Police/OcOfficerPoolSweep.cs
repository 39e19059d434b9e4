using System;
using System.Collections.Generic;

namespace OrganizedCrime.Runtime.Police;

/// <summary>
/// Removes OC-owned clone entries from a police station's officer list/pool.
/// </summary>
internal sealed class OcOfficerPoolSweep
{
    private readonly Action<string> _warn;
    private bool _warned;

    internal OcOfficerPoolSweep(Action<string> warn)
    {
        _warn = warn;
    }

    internal void ResetWarnings() => _warned = false;

    internal static int CountOwned<T>(
        int count,
        Func<int, T> read,
        Func<T, bool> isOwned)
    {
        var removed = 0;
        // Indexes that fail to read are counted as not owned.
        for (int i = 0; i < count; i++)
        {
            try
            {
                if (isOwned(read(i))) removed++;
            }
            catch
            {
                // A typed entry can disappear while native code is removing it.
            }
        }
        return removed;
    }

    /// <summary>
    /// Walks the snapshot from the end so indices stay valid across removals.
    /// </summary>
    internal int RemoveOwned<T>(
        bool isHost,
        string station,
        IReadOnlyList<T> snapshot,
        Func<T, bool> isOwned,
        Func<T, string> cloneId,
        Action<int> removeAt,
        Action<T>? onRemoved = null)
    {
        // Only the host changes station rosters, so clients always report zero removals.
        if (!isHost) return 0;
        var removed = 0;
        for (int i = snapshot.Count - 1; i >= 0; i--)
        {
            try
            {
                var entry = snapshot[i];
                if (!isOwned(entry)) continue;
                // Only the first removal after ResetWarnings logs a warning, which keeps
                // contamination from flooding the log.
                if (!_warned)
                {
                    var id = "unavailable";
                    // A failing id lookup or warning sink must not stop the entry from being
                    // removed.
                    try { id = cloneId(entry); } catch { }
                    _warned = true;
                    try
                    {
                        _warn($"OC station pool contamination: clone={id}, station={station}; removing OC-owned entry and releasing roster slot for normal replacement. Warning once per load.");
                    }
                    catch { }
                }
                // The snapshot keeps the same indices that removeAt uses, so walking downward
                // keeps the lower indices valid after each removal.
                removeAt(i);
                removed++;
                // The callback runs only after a successful removal, and it runs inside the catch
                // block.
                onRemoved?.Invoke(entry);
            }
            catch
            {
                // Do not let one moving native entry abort the full sweep.
            }
        }
        return removed;
    }
}
