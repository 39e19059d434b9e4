using System.Threading;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Decides which NPC's native impact reactions are suppressed, and records when Arthur was hit.
    /// </summary>
    public static class Chapter3ArthurResponseFilter
    {
        /// <summary>
        /// 1 means a hit since the last poll; accessed only through Interlocked.
        /// </summary>
        private static int _impactFlag;

        /// <summary>
        /// Ordinal and case-sensitive: only the exact ID matches.
        /// </summary>
        public static bool ShouldSuppress(string npcId) => string.Equals(npcId, "oc_chapter3_arthur", System.StringComparison.Ordinal);

        /// <summary>
        /// Called from the suppression patches when Arthur was hit.
        /// </summary>
        public static void NoteImpact() => Interlocked.Exchange(ref _impactFlag, 1);

        /// <summary>
        /// Returns whether Arthur was hit since the last poll, and clears the flag.
        /// </summary>
        public static bool PollImpact() => Interlocked.Exchange(ref _impactFlag, 0) == 1;
    }
}
