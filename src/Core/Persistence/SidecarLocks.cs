using System.Collections.Concurrent;

namespace OrganizedCrime.Core.Persistence
{
    /// <summary>
    /// Process-wide, per-sidecar lock registry, keyed by the full path of the sidecar file.
    /// </summary>
    public static class SidecarLocks
    {
        private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);

        public static object For(string sidecarFilePath)
        {
            // Because the key is the full path compared case-insensitively, a relative path and
            // its absolute, differently cased spelling share one lock. Entries are never removed.
            return Locks.GetOrAdd(Path.GetFullPath(sidecarFilePath), _ => new object());
        }
    }
}
