using System;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Supplies whether the chapter is active and whether the player is inside the HQ. A supplier
    /// that throws reads as false.
    /// </summary>
    public sealed class Chapter3SyndicateHqPresence : IChapter3HqPresence
    {
        /// <summary>
        /// Both suppliers are required at construction; a null one throws there rather than on
        /// first read.
        /// </summary>
        private readonly Func<bool> _chapterActive;
        private readonly Func<bool> _playerInsideHq;

        public Chapter3SyndicateHqPresence(Func<bool> chapterActive, Func<bool> playerInsideHq)
        {
            _chapterActive = chapterActive ?? throw new ArgumentNullException(nameof(chapterActive));
            _playerInsideHq = playerInsideHq ?? throw new ArgumentNullException(nameof(playerInsideHq));
        }

        public bool ChapterActive
        {
            // Any exception from the supplier is swallowed and read as false.
            get { try { return _chapterActive(); } catch { return false; } }
        }

        public bool PlayerInsideHq
        {
            get { try { return _playerInsideHq(); } catch { return false; } }
        }
    }
}
