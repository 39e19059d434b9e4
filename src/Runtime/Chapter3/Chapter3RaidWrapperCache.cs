/*
 * Keeps one wrapper per storage guid, reusing it while the recorded pointer matches. It rebuilds
 * the wrapper when the pointer changes and drops guids missing from the set given to `Retain`.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Runtime.Chapter3;

internal sealed class Chapter3RaidWrapperCache<T> where T : class
{
    private readonly Dictionary<Guid, (long Pointer, T Wrapper)> _wrappers = new();

    internal T Get(Guid guid, long pointer, Func<T?> create)
    {
        if (_wrappers.TryGetValue(guid, out var existing) && existing.Pointer == pointer)
        {
            return existing.Wrapper;
        }
        _wrappers.Remove(guid);
        // The stale entry is already removed, so a null result leaves nothing cached and the next
        // call tries `create` again.
        var wrapper = create() ?? throw new InvalidOperationException("API storage unavailable.");
        _wrappers.Add(guid, (pointer, wrapper));
        return wrapper;
    }

    internal void Retain(IReadOnlySet<Guid> guids)
    {
        foreach (var guid in _wrappers.Keys.Where(guid => !guids.Contains(guid)).ToArray())
        {
            _wrappers.Remove(guid);
        }
    }

    internal void Reset() => _wrappers.Clear();
}
