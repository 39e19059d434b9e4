/*
 * Adapts delegates and the fish warehouse runtime service into the small boolean checks Chapter 3
 * makes about warehouse ownership, acquisition and the envelope mission. Every adapter catches any
 * exception from its source and answers false. A failing read therefore counts as not owned, not
 * settled, not acquirable or not satisfied.
 */
using System;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime
{
    /// <summary>Warehouse purchase vocabulary, shaped for Chapter3's purchase effect.</summary>
    public interface IChapter3WarehouseAcquisition
    {
        bool IsOwned();
        /// <summary>
        /// Default body: an implementation that does not override it reports ownership as settled.
        /// </summary>
        bool IsOwnershipSettled() => true;
        bool CanAcquire();
        /// <summary>Runs the warehouse's story acquisition.</summary>
        bool TryAcquire();
    }

    public sealed class Chapter3WarehouseOwnership : IChapter3WarehouseOwnership
    {
        /// <summary>
        /// The constructor refuses null, so this delegate can always be called; only exceptions it
        /// throws are turned into false.
        /// </summary>
        private readonly Func<bool> _readOwned;

        public Chapter3WarehouseOwnership(Func<bool> readOwned)
        {
            _readOwned = readOwned ?? throw new ArgumentNullException(nameof(readOwned));
        }

        public bool IsOwned()
        {
            try
            {
                return _readOwned();
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Reads whether the envelope mission is satisfied.
    /// Missing story state is unsatisfied.
    /// </summary>
    public sealed class Chapter3StoryGate : IChapter3StoryGate
    {
        private readonly Func<Release1StoryState> _readStory;

        public Chapter3StoryGate(Func<Release1StoryState> readStory)
        {
            _readStory = readStory ?? throw new ArgumentNullException(nameof(readStory));
        }

        public bool IsEnvelopeSatisfied()
        {
            try
            {
                var story = _readStory();
                if (story == null)
                {
                    return false;
                }

                // The mission's position comes from the catalog and is used as an index into the
                // saved mission list. A negative index, or one at or past the list's count, reads
                // as unsatisfied; with 2 saved missions, an index of 2 answers false.
                var index = Release1MissionCatalog.IndexOf("release1.the-envelope");
                return index >= 0
                    && index < story.Missions.Count
                    && story.Missions[index].State == Release1MissionState.Satisfied;
            }
            catch
            {
                return false;
            }
        }
    }

    public sealed class Chapter3WarehouseAcquisition : IChapter3WarehouseAcquisition
    {
        private readonly FishWarehouseRuntimeService _service;
        private readonly Func<bool> _isOwnershipSettled;

        public Chapter3WarehouseAcquisition(
            FishWarehouseRuntimeService service,
            Func<bool>? isOwnershipSettled = null)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            // Without a delegate, ownership always counts as settled.
            _isOwnershipSettled = isOwnershipSettled ?? (() => true);
        }

        public bool IsOwned()
        {
            try
            {
                return _service.OwnershipUnlocked;
            }
            catch
            {
                return false;
            }
        }

        public bool IsOwnershipSettled()
        {
            try
            {
                return _isOwnershipSettled();
            }
            catch
            {
                return false;
            }
        }

        public bool CanAcquire()
        {
            try
            {
                return _service.CanAcquireForStory;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>The warehouse's own story acquisition path.</summary>
        public bool TryAcquire()
        {
            // Returns the service's own success flag; an exception during acquisition reads as a
            // failed purchase.
            try
            {
                return _service.TryAcquireForStory();
            }
            catch
            {
                return false;
            }
        }
    }
}
