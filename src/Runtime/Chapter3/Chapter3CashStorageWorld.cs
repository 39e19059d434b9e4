using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Chapter3
{
    /// <summary>
    /// Adapter that exposes the Chapter 3 cash-storage runtime as a Release 1 hold-room world,
    /// delegating reads and mutations to the storage runtime.
    /// </summary>
    internal sealed class Chapter3CashStorageWorld : IHoldRoomWorld
    {
        private readonly ISyndicateHqStorageRuntime _storage;

        internal Chapter3CashStorageWorld(ISyndicateHqStorageRuntime storage)
        {
            _storage = storage;
        }

        public Release1SmallCourtesyWorldReadStatus TryReadHoldRoom(out Release1HoldRoomSnapshot room)
        {
            // The snapshot is assigned before the readiness check, so callers get the storage
            // state even when the status is Unavailable.
            room = _storage.ReadHoldRoom();
            // Anything other than a ready room is reported as unavailable.
            if (room.Readiness != default)
                return Release1SmallCourtesyWorldReadStatus.Unavailable;

            // Only a Readiness equal to its default value counts as ready; any other value returns
            // Unavailable.
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        /// <summary>
        /// Storage statuses and out values pass through unchanged, so this method and the ones
        /// below add no validation of id or slot.
        /// </summary>
        public Release1SmallCourtesyWorldReadStatus TryReadHoldRoomSlotCashBalance(string id, int slot, out float balance)
            => _storage.TryReadClosetSlotCashBalance(id, slot, out balance);

        public Release1SmallCourtesyWorldMutationStatus TrySetHoldRoomSlotLocked(string id, int slot, bool locked)
            => _storage.TrySetClosetSlotLocked(id, slot, locked);

        public Release1SmallCourtesyWorldMutationStatus TryChangeHoldRoomSlotCashBalance(string id, int slot, float amount)
            => _storage.TryChangeClosetSlotCashBalance(id, slot, amount);
    }
}
