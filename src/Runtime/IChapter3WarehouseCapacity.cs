using OrganizedCrime.Runtime;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Owner QA access to the live warehouse capacity and player spawns.
    /// </summary>
    public interface IChapter3WarehouseCapacity
    {
        /// <summary>Whether a capacity callback is attached to the warehouse.</summary>
        bool IsAttached();

        /// <summary>
        /// Installs the given capacity. Returns false when it could not be applied.
        /// </summary>
        bool TryApplyCapacity(int capacity);

        /// <summary>The live capacity and idle-point count, with nothing written back.</summary>
        bool TryReadLive(out int capacity, out int idlePointCount);

        /// <summary>
        /// Moves the idle group to the player; refused unless the warehouse provides it.
        /// </summary>
        bool TryMoveIdleGroupToPlayer(out string report)
        {
            // Default body: warehouses that cannot place idle points only need to implement the
            // other members.
            report = "Chapter 3 QA capacity here refused: the warehouse cannot place idle points.";
            return false;
        }

        /// <summary>
        /// The exact vector behind each player-spawn anchor; unavailable unless the
        /// warehouse provides it.
        /// </summary>
        bool TryReadPlayerSpawns(out FishWarehousePlayerSpawnQaSnapshot snapshot)
        {
            // The returned snapshot has every coordinate at zero and every flag false; callers
            // must check the return value before using it.
            snapshot = new FishWarehousePlayerSpawnQaSnapshot(0f, 0f, 0f, false, false, 0f, 0f, 0f, false, false);
            return false;
        }

        /// <summary>
        /// Moves a player spawn to the player; refused unless the warehouse provides it.
        /// </summary>
        bool TryMovePlayerSpawnToPlayer(bool exterior, out string report)
        {
            // The exterior flag picks which anchor would move; the default refuses both.
            report = "Chapter 3 QA spawn here refused: the warehouse cannot place spawn points.";
            return false;
        }
    }

    /// <summary>
    /// The exact vector of both player spawn anchors, with each anchor's assignment
    /// and save-retention reader as one boolean.
    /// </summary>
    public sealed record FishWarehousePlayerSpawnQaSnapshot(
        float ExteriorX,
        float ExteriorY,
        float ExteriorZ,
        bool ExteriorAssigned,
        bool ExteriorRetained,
        float InteriorX,
        float InteriorY,
        float InteriorZ,
        bool InteriorAssigned,
        bool InteriorRetained);
}
