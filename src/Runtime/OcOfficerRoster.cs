#nullable enable

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Fixed-slot officer roster state model.
    /// </summary>
    public sealed class OcOfficerRoster
    {
        /// <summary>
        /// Default visible cap.
        /// </summary>
        public const int MaxOfficers = 8;

        internal const int MaximumCapacity = 10;

        /// <summary>
        /// Bounded service attempts per holding lifetime.
        /// </summary>
        public const int MaxAttempts = 3;

        public const double KnockoutRespawnMinutes = 120d;

        public const double FailedRetryMinutes = 30d;

        public const long AttemptBackoffUpdates = 30L;

        private readonly string _sessionId;

        internal int Capacity => _capacity;

        internal void SetPatrolCapacity(int capacity)
        {
            // The cap can never drop below the default 8 or rise above the array size of 10, e.g.
            // 3 becomes 8 and 15 becomes 10.
            _capacity = System.Math.Clamp(capacity, MaxOfficers, MaximumCapacity);
        }

        /// <summary>
        /// The array is always sized to the hard maximum, so raising the capacity never needs a
        /// reallocation and handles stay valid.
        /// </summary>
        private readonly OcOfficerSlot?[] _slots =
            new OcOfficerSlot?[MaximumCapacity];
        private int _capacity = MaxOfficers;
        private int _nextId = 1;

        /// <summary>
        /// Initializes a roster for one trusted local session.
        /// </summary>
        public OcOfficerRoster(string sessionId)
        {
            // The session id is part of every minted clone id, so a blank one is refused before
            // any id can be minted.
            if (string.IsNullOrWhiteSpace(sessionId))
                throw new System.ArgumentException(
                    "A session id is required.",
                    nameof(sessionId));
            _sessionId = sessionId;
        }

        /// <summary>
        /// Current non-empty slot count, regardless of replacement state.
        /// </summary>
        public int Count
        {
            get
            {
                int count = 0;
                foreach (OcOfficerSlot? slot in _slots)
                    if (slot != null)
                        count++;
                return count;
            }
        }

        /// <summary>
        /// Mints the next stable officer clone id for this roster.
        /// </summary>
        public string MintCloneId() => $"oc_officer_{_sessionId}_{_nextId++}";

        /// <summary>
        /// Requests a slot. Cap refusal allocates nothing and leaves roster and
        /// executor state unchanged.
        /// </summary>
        public OcOfficerRequestStatus TryRequest(
            string ownerKey,
            OcOfficerPosition position,
            long updateIndex,
            out int handle)
        {
            handle = -1;
            if (string.IsNullOrWhiteSpace(ownerKey) || !position.IsFinite)
                return OcOfficerRequestStatus.RefusedInvalid;
            // Count includes slots in every state, including Failed and KnockedOut, so those still
            // take up capacity until released.
            if (Count >= _capacity)
                return OcOfficerRequestStatus.RefusedCap;

            int index = -1;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] == null)
                {
                    // The lowest free index wins, so a released handle is reused by the next
                    // accepted request.
                    index = i;
                    break;
                }
            }
            // Reachable when capacity is under 10 but a lowered cap left no free index; the roster
            // is left unchanged, as with a cap refusal.
            if (index < 0)
                return OcOfficerRequestStatus.RefusedCap;

            _slots[index] = new OcOfficerSlot(
                ownerKey,
                position,
                MintCloneId(),
                updateIndex - AttemptBackoffUpdates);
            handle = index;
            return OcOfficerRequestStatus.Accepted;
        }

        /// <summary>
        /// Releases a slot and returns the occupant for caller-owned cleanup.
        /// </summary>
        public bool Release(int handle, out OcOfficerCloneRef? liveClone)
        {
            liveClone = null;
            OcOfficerSlot? slot = GetSlot(handle);
            if (slot == null)
                return false;

            liveClone = slot.LiveClone;
            // The index is nulled after the clone is read out, so the caller owns the cleanup of
            // the returned clone and the handle can be handed out again.
            _slots[handle] = null;
            return true;
        }

        /// <summary>
        /// Returns the current live clone reference without exposing the slot.
        /// </summary>
        public bool TryGetLiveClone(int handle, out OcOfficerCloneRef liveClone)
        {
            liveClone = default;
            if (GetSlot(handle)?.LiveClone is OcOfficerCloneRef reference)
            {
                liveClone = reference;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a requested slot may start its next service attempt.
        /// </summary>
        public bool IsAttemptDue(int handle, long updateIndex)
        {
            OcOfficerSlot? slot = GetSlot(handle);
            return slot != null
                && slot.State == OcOfficerSlotState.Requested
                && updateIndex - slot.LastAttemptUpdateIndex >=
                    AttemptBackoffUpdates;
        }

        /// <summary>
        /// Requested -> Spawning only.
        /// </summary>
        public bool MarkSpawning(int handle, long updateIndex)
        {
            OcOfficerSlot? slot = GetSlot(handle);
            if (slot == null || slot.State != OcOfficerSlotState.Requested)
                return false;
            slot.State = OcOfficerSlotState.Spawning;
            // Recording the attempt start means a failure or abort must overwrite it, which both
            // of them do.
            slot.LastAttemptUpdateIndex = updateIndex;
            return true;
        }

        /// <summary>
        /// Spawning -> Active only.
        /// </summary>
        public bool MarkActive(int handle, OcOfficerCloneRef liveClone)
        {
            OcOfficerSlot? slot = GetSlot(handle);
            if (slot == null || slot.State != OcOfficerSlotState.Spawning)
                return false;
            slot.State = OcOfficerSlotState.Active;
            slot.LiveClone = liveClone;
            return true;
        }

        /// <summary>
        /// Increments one bounded failure from Spawning and returns to Requested
        /// or enters the Failed state at attempt 3.
        /// </summary>
        public bool MarkAttemptFailed(
            int handle,
            long updateIndex,
            double? gameMinutes = null)
        {
            OcOfficerSlot? slot = GetSlot(handle);
            if (slot == null || slot.State != OcOfficerSlotState.Spawning)
                return false;
            slot.Attempts++;
            slot.LastAttemptUpdateIndex = updateIndex;
            // Attempts only grows here and only resets on retry, respawn or suspend, so at
            // MaxAttempts 3 the third failure in a row parks the slot as Failed instead of
            // Requested.
            slot.State = slot.Attempts >= MaxAttempts
                ? OcOfficerSlotState.Failed
                : OcOfficerSlotState.Requested;
            // A null gameMinutes leaves FailedGameMinutes null, and IsRetryDue never fires for
            // such a slot, so it stays Failed until released or cleared.
            if (slot.State == OcOfficerSlotState.Failed)
                slot.FailedGameMinutes = gameMinutes;
            return true;
        }

        /// <summary>
        /// Whether a failed slot has waited long enough for another retry.
        /// </summary>
        public bool IsRetryDue(int handle, double gameMinutes)
        {
            OcOfficerSlot? slot = GetSlot(handle);
            if (slot != null &&
                slot.State == OcOfficerSlotState.Failed &&
                slot.FailedGameMinutes is double failedAt)
                return gameMinutes >= failedAt + FailedRetryMinutes;
            return false;
        }

        /// <summary>
        /// Failed -> Requested with a fresh clone id and cold backoff.
        /// </summary>
        public bool MarkRetryFromFailed(
            int handle,
            string newCloneId,
            long updateIndex)
        {
            OcOfficerSlot? slot = GetSlot(handle);
            if (slot == null ||
                slot.State != OcOfficerSlotState.Failed ||
                string.IsNullOrWhiteSpace(newCloneId))
                return false;
            // LiveClone is dropped without being returned, unlike in MarkRespawnRequested, so any
            // clone cleanup for a failed slot is done before this call.
            slot.LiveClone = null;
            slot.CloneId = newCloneId;
            slot.Attempts = 0;
            slot.FailedGameMinutes = null;
            slot.State = OcOfficerSlotState.Requested;
            slot.LastAttemptUpdateIndex = updateIndex - AttemptBackoffUpdates;
            return true;
        }

        /// <summary>
        /// Spawning -> Requested without counting a failed attempt.
        /// </summary>
        public bool MarkSpawnAborted(int handle, long updateIndex)
        {
            OcOfficerSlot? slot = GetSlot(handle);
            if (slot == null || slot.State != OcOfficerSlotState.Spawning)
                return false;
            slot.State = OcOfficerSlotState.Requested;
            // Abort resets to cold backoff so the next attempt may start at once, and Attempts is
            // left alone.
            slot.LastAttemptUpdateIndex = updateIndex - AttemptBackoffUpdates;
            return true;
        }

        /// <summary>
        /// Active -> KnockedOut only. No delay is enforced here.
        /// </summary>
        public bool MarkKnockedOut(int handle, double gameMinutes)
        {
            OcOfficerSlot? slot = GetSlot(handle);
            if (slot == null || slot.State != OcOfficerSlotState.Active)
                return false;
            slot.State = OcOfficerSlotState.KnockedOut;
            // KnockoutRespawnMinutes is not checked anywhere in this class; the caller compares it
            // against this stamp before asking for a respawn.
            slot.KnockedOutGameMinutes = gameMinutes;
            return true;
        }

        /// <summary>
        /// KnockedOut -> Requested with a fresh clone id and cold backoff.
        /// Returns the previously live clone for cleanup.
        /// </summary>
        public bool MarkRespawnRequested(
            int handle,
            string newCloneId,
            long updateIndex,
            out OcOfficerCloneRef? removedClone)
        {
            removedClone = null;
            OcOfficerSlot? slot = GetSlot(handle);
            if (slot == null ||
                slot.State != OcOfficerSlotState.KnockedOut ||
                string.IsNullOrWhiteSpace(newCloneId))
                return false;
            // The old clone is handed back before the reference is cleared, so the caller can
            // despawn it.
            removedClone = slot.LiveClone;
            slot.LiveClone = null;
            slot.CloneId = newCloneId;
            slot.Attempts = 0;
            slot.KnockedOutGameMinutes = null;
            slot.State = OcOfficerSlotState.Requested;
            slot.LastAttemptUpdateIndex = updateIndex - AttemptBackoffUpdates;
            return true;
        }

        /// <summary>
        /// Returns occupied clones for caller cleanup and resets every occupied,
        /// non-failed slot to an empty Requested slot ready for save persistence.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<OcOfficerCloneRef>
            SuspendForSave()
        {
            System.Collections.Generic.List<OcOfficerCloneRef> clones =
                new System.Collections.Generic.List<OcOfficerCloneRef>();
            foreach (OcOfficerSlot? slot in _slots)
            {
                // Failed slots are skipped whole, so a clone they still hold is neither returned
                // nor cleared here.
                if (slot == null || slot.State == OcOfficerSlotState.Failed)
                    continue;
                if (slot.LiveClone is OcOfficerCloneRef clone)
                    clones.Add(clone);
                slot.LiveClone = null;
                slot.Attempts = 0;
                slot.KnockedOutGameMinutes = null;
                slot.State = OcOfficerSlotState.Requested;
                // Unlike the other resets, this uses an absolute value with no update index, so
                // every reset slot counts as due from update 0 onward; Failed slots keep their
                // timing and remain Failed.
                slot.LastAttemptUpdateIndex = -AttemptBackoffUpdates;
            }
            return clones;
        }

        /// <summary>
        /// Returns every occupied clone for caller cleanup and empties the
        /// fixed roster.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<OcOfficerCloneRef>
            Clear()
        {
            System.Collections.Generic.List<OcOfficerCloneRef> clones =
                new System.Collections.Generic.List<OcOfficerCloneRef>();
            for (int i = 0; i < _slots.Length; i++)
            {
                // Unlike SuspendForSave, this returns clones from Failed slots too.
                if (_slots[i]?.LiveClone is OcOfficerCloneRef clone)
                    clones.Add(clone);
                _slots[i] = null;
            }
            return clones;
        }

        /// <summary>
        /// Copies of the occupied slots in handle order; the handle is the slot index.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<OcOfficerSlotSnapshot> Snapshot()
        {
            System.Collections.Generic.List<OcOfficerSlotSnapshot> snapshots =
                new System.Collections.Generic.List<OcOfficerSlotSnapshot>();
            for (int i = 0; i < _slots.Length; i++)
            {
                OcOfficerSlot? slot = _slots[i];
                if (slot != null)
                    snapshots.Add(new OcOfficerSlotSnapshot(i, slot.OwnerKey, slot.State, slot.CloneId,
                        slot.Attempts, slot.Position, slot.KnockedOutGameMinutes, slot.LiveClone is not null));
            }
            return snapshots;
        }

        private OcOfficerSlot? GetSlot(int handle)
        {
            // Out-of-range handles, including the -1 from a refused request, read as empty slots,
            // so every Mark method returns false for them.
            if (handle < 0 || handle >= _slots.Length)
                return null;
            return _slots[handle];
        }

        private sealed class OcOfficerSlot
        {
            public OcOfficerSlot(
                string ownerKey,
                OcOfficerPosition position,
                string cloneId,
                long lastAttemptUpdateIndex)
            {
                OwnerKey = ownerKey;
                Position = position;
                CloneId = cloneId;
                LastAttemptUpdateIndex = lastAttemptUpdateIndex;
            }

            public string OwnerKey { get; }
            public OcOfficerPosition Position { get; }
            public string CloneId { get; set; }
            /// <summary>
            /// The enum default serves as the starting state, which TryRequest relies on when it
            /// builds a slot that is Requested from the start.
            /// </summary>
            public OcOfficerSlotState State { get; set; }
            public int Attempts { get; set; }
            public double? KnockedOutGameMinutes { get; set; }
            public double? FailedGameMinutes { get; set; }
            public long LastAttemptUpdateIndex { get; set; }
            public OcOfficerCloneRef? LiveClone { get; set; }
        }
    }

    /// <summary>
    /// Externally safe copy of one roster slot.
    /// </summary>
    public sealed record OcOfficerSlotSnapshot(
        int Handle,
        string OwnerKey,
        OcOfficerSlotState State,
        string CloneId,
        int Attempts,
        OcOfficerPosition Position,
        double? KnockedOutGameMinutes,
        bool HasLiveClone);
}
