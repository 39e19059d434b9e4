/*
 * Holds Arthur's observed state at one moment; Absent builds the all-false, zero-count state.
 */
namespace OrganizedCrime.Runtime
{
    public sealed record Chapter3ArthurSnapshot(
        bool Present,
        bool Spawned,
        bool Visible,
        bool Moving,
        bool Conscious,
        (float X, float Y, float Z) Position,
        float DistanceToPlayer,
        int RegisteredCount,
        float Health = float.NaN,
        bool InPlayerView = true)
    {
        /// <summary>
        /// Distance and the defaulted Health are NaN, not zero, while InPlayerView keeps its
        /// default of true.
        /// </summary>
        public static Chapter3ArthurSnapshot Absent() => new(
            Present: false,
            Spawned: false,
            Visible: false,
            Moving: false,
            Conscious: false,
            Position: (0f, 0f, 0f),
            DistanceToPlayer: float.NaN,
            RegisteredCount: 0);
    }
}
