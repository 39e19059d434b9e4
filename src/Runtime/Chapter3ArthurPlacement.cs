using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Pure selection for Arthur's arrival near the player and his departure from him.
    /// </summary>
    public static class Chapter3ArthurPlacement
    {
        /// <summary>
        /// Arrival band and departure distance, metres.
        /// </summary>
        public const float ComeMinMetres = 20f;

        /// <summary>
        /// The departure distance equals the arrival band's upper edge.
        /// </summary>
        public const float ComeMaxMetres = 30f;
        public const float LeaveMetres = 30f;

        /// <summary>
        /// The arrival: reachable and in the band, preferring a point behind the player, then the
        /// one nearest the band's middle.
        /// </summary>
        public static Chapter3ArthurCandidate SelectComeCandidate(IEnumerable<Chapter3ArthurCandidate> candidates)
        {
            if (candidates is null)
            {
                return null;
            }

            // Null and unreachable entries are dropped; an empty or all-unreachable list yields
            // null.
            var viable = candidates.Where(candidate => candidate is not null && candidate.Reachable).ToArray();
            if (viable.Length == 0)
            {
                return null;
            }

            // Band membership outranks being behind the player, so an in-band point in front beats
            // an out-of-band one behind. 25 is the band's middle: points at 22 and 29 rank 3 then
            // 4.
            return viable
                .OrderBy(candidate => InBand(candidate.DistanceToPlayer) ? 0 : 1)
                .ThenBy(candidate => candidate.BehindPlayer ? 0 : 1)
                .ThenBy(candidate => Math.Abs(candidate.DistanceToPlayer - 25f))
                .First();
        }

        /// <summary>
        /// The departure: reachable and nearest 30 m, preferring a point behind the player.
        /// </summary>
        public static Chapter3ArthurCandidate SelectLeaveCandidate(IEnumerable<Chapter3ArthurCandidate> candidates)
        {
            if (candidates is null)
            {
                return null;
            }

            var viable = candidates.Where(candidate => candidate is not null && candidate.Reachable).ToArray();
            if (viable.Length == 0)
            {
                return null;
            }

            // Being behind the player outranks distance, so a point behind at 50 m beats one in
            // front at 30 m.
            return viable
                .OrderBy(candidate => candidate.BehindPlayer ? 0 : 1)
                .ThenBy(candidate => Math.Abs(candidate.DistanceToPlayer - LeaveMetres))
                .First();
        }

        private static bool InBand(float distance) => distance >= ComeMinMetres && distance <= ComeMaxMetres;
    }
}
