/*
 * Filters attachments down to those that are owned, alive and lack a live parent, and turns a
 * world's stale-attachment count into a status string.
 */
using System;
using System.Collections.Generic;

namespace OrganizedCrime.Runtime.Police
{
    internal static class OcOfficerStaleAttachments
    {
        internal static IReadOnlyList<T> Select<T>(IEnumerable<T> attachments, Func<T, bool> isOwned,
            Func<T, bool> isAlive, Func<T, bool> hasLiveParent)
        {
            // Materialised with ToArray so callers get a fixed snapshot, not a lazy query over
            // changing objects.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(attachments,
                attachment => isOwned(attachment) && isAlive(attachment) && !hasLiveParent(attachment)));
        }
    }

    internal static class OcOfficerAttachmentStatus
    {
        /// <summary>
        /// Any non-Ok status, negative count or exception yields "stale attachments: unknown".
        /// </summary>
        internal static string Read(IOcOfficerAttachmentDiagnostics world, OcOfficerCloneRef clone)
        {
            try
            {
                return world.TryReadStaleAttachmentCount(clone, out var count)
                    == OcOfficerWorldStatus.Ok && count >= 0
                    ? $"stale attachments: {count}" : "stale attachments: unknown";
            }
            catch { return "stale attachments: unknown"; }
        }
    }
}
