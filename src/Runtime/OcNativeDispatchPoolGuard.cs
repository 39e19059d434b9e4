/*
 * Keeps OC-owned officers out of native dispatch using the world set by Configure. ReadEligible
 * lists the entries that are not owned, and Dispatch refuses to run while any owned entry remains.
 * Until Configure is called, no entry counts as owned.
 */
namespace OrganizedCrime.Runtime;

using System.Collections.Generic;
using OrganizedCrime.Runtime.Police;

/// <summary>Preserves native officer-pool indexes when removing OC units.</summary>
internal sealed class OcNativeDispatchPoolGuard
{
    private IOcOfficerPoolRecoveryWorld _pools;

    internal void Configure(IOcOfficerPoolRecoveryWorld pools) => _pools = pools;

    internal IReadOnlyList<string> ReadEligible<T>(
        int count,
        System.Func<int, T> read,
        System.Func<T, long> pointer,
        System.Func<T, string> identity)
        where T : class
    {
        List<string> ids = new();
        for (int i = 0; i < count; i++)
        {
            T value = read(i);
            // With no world, the null-conditional yields null, and null != true holds, so every
            // non-null entry is listed; null entries are always skipped.
            if (value != null && _pools?.IsOwnedOfficer(pointer(value)) != true)
                ids.Add(identity(value));
        }
        return ids;
    }

    internal void Dispatch<T>(
        System.Func<int> count,
        System.Func<int, T> read,
        System.Func<T, long> pointer,
        System.Action dispatch)
        where T : class
    {
        // Pools are polled before scanning; count() is re-read each pass, and the first owned
        // entry throws, so dispatch never runs.
        _pools?.PollOfficerPools();
        for (int i = 0; i < count(); i++)
        {
            T value = read(i);
            if (value != null && _pools?.IsOwnedOfficer(pointer(value)) == true)
                throw new System.InvalidOperationException("OC-owned officer remains in native dispatch pool.");
        }
        dispatch();
    }
}
