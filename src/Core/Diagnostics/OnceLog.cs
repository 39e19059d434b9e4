using System;
using System.Collections.Generic;

namespace OrganizedCrime.Core.Diagnostics;

/// <summary>
/// Reports a keyed observation no more than once per owner.
/// </summary>
public sealed class OnceLog
{
    private readonly Action<string> _sink;
    /// <summary>
    /// Keys compare ordinally, so keys that differ only in case are reported separately.
    /// </summary>
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    public OnceLog(Action<string> sink)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
    }

    /// <summary>
    /// Invokes the sink with the supplied line the first time <paramref name="key"/>
    /// is observed. Later calls with the same key do nothing and return false.
    /// </summary>
    public bool Report(string key, string line)
    {
        if (!_reported.Add(key)) return false;

        _sink(line);
        return true;
    }

    /// <summary>
    /// After a key is cleared, the next Report with that key reaches the sink again. Returns false
    /// if the key was never recorded.
    /// </summary>
    public bool Clear(string key) => _reported.Remove(key);

    public int ClearWhere(Func<string, bool> predicate) =>
        _reported.RemoveWhere(key => predicate(key));

    public void ClearAll() => _reported.Clear();

    public bool Contains(string key) => _reported.Contains(key);
}
