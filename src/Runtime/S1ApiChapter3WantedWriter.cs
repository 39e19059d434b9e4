/*
 * Forces the local player's wanted level to Arresting through S1API and reports the level read
 * back afterwards. It returns false once disposed, when there is no local player or crime data, or
 * when the call throws. Each caught exception is passed straight to _warn.
 */
using System;

namespace OrganizedCrime.Runtime
{
    public sealed class S1ApiChapter3WantedWriter : IChapter3WantedWriter
    {
        private readonly Action<string> _warn;
        private bool _disposed;

        public S1ApiChapter3WantedWriter(Action<string> warn)
        {
            _warn =
                warn ?? throw new ArgumentNullException("warn");
        }

        public bool TrySetArresting(out int readBackLevel)
        {
            readBackLevel = 0;
            if (_disposed)
            {
                return false;
            }

            try
            {
                var player = S1API.Entities.Player.Local;
                if (player == null || player.CrimeData == null)
                {
                    return false;
                }

                S1API.Law.LawManager.SetWantedLevel(
                    player,
                    S1API.Law.PursuitLevel.Arresting);
                // A true result only means the set call did not throw; the caller compares
                // readBackLevel to confirm that the level took.
                readBackLevel = (int)player.CrimeData.CurrentPursuitLevel;
                return true;
            }
            catch (Exception error)
            {
                _warn(
                    "Chapter 3 wanted set failed closed: "
                    + error.GetType().Name + ".");
                readBackLevel = 0;
                return false;
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
