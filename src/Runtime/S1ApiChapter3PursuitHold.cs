/*
 * Reads the local player's pursuit level, time since sighted and search time, and can overwrite
 * time since sighted, to hold Chapter 3 pursuit. Both calls return false without touching the game
 * once disposed, when there is no local crime data, or when the game throws. Faults are passed to
 * a OnceLog under one shared key.
 */
using System;

namespace OrganizedCrime.Runtime
{
    public sealed class S1ApiChapter3PursuitHold : IChapter3PursuitHold
    {
        private readonly Action<string> _warn;
        /// <summary>
        /// Shared by read and write faults, so OnceLog receives both under the same key.
        /// </summary>
        private const string FaultKey = "pursuit-hold";
        private readonly OrganizedCrime.Core.Diagnostics.OnceLog _reportedFaults;
        private bool _disposed;

        public S1ApiChapter3PursuitHold(Action<string> warn)
        {
            _warn =
                warn ?? throw new ArgumentNullException("warn");
            _reportedFaults = new OrganizedCrime.Core.Diagnostics.OnceLog(_warn);
        }

        public bool TryRead(
            out int pursuitLevel,
            out float timeSinceSighted,
            out float searchTime)
        {
            pursuitLevel = 0;
            timeSinceSighted = 0f;
            searchTime = 0f;
            if (_disposed)
            {
                return false;
            }

            try
            {
                // The read goes through the S1API player wrapper, while the write below goes to
                // the game's own player object.
                var crimeData = S1API.Entities.Player.Local?.CrimeData;
                if (crimeData == null)
                {
                    return false;
                }

                pursuitLevel = (int)crimeData.CurrentPursuitLevel;
                timeSinceSighted = crimeData.TimeSinceSighted;
                searchTime = crimeData.GetSearchTime();
                return true;
            }
            catch (Exception error)
            {
                WarnOnce("Chapter 3 pursuit hold read failed closed: "
                    + error.GetType().Name + ".");
                // The outputs are reset because a throw can come after pursuitLevel or
                // timeSinceSighted was already assigned.
                pursuitLevel = 0;
                timeSinceSighted = 0f;
                searchTime = 0f;
                return false;
            }
        }

        public bool TryWriteTimeSinceSighted(float value)
        {
            if (_disposed)
            {
                return false;
            }

            try
            {
                var crimeData = Il2CppScheduleOne.PlayerScripts.Player.Local?.CrimeData;
                if (crimeData == null)
                {
                    return false;
                }

                crimeData.TimeSinceSighted = value;
                return true;
            }
            catch (Exception error)
            {
                WarnOnce("Chapter 3 pursuit hold write failed closed: "
                    + error.GetType().Name + ".");
                return false;
            }
        }

        private void WarnOnce(string message)
        {
            _reportedFaults.Report(FaultKey, message);
        }

        /// <summary>
        /// Only marks the instance disposed; every later call returns false.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}
