// The law readers and the Chief's ports, moved out of Chapter3Interfaces.cs and
// Release1Interfaces.cs so they build with the Chief and the S1API readers that implement them.
namespace OrganizedCrime.Runtime
{
    public interface IChapter3CurfewReader
    {
        bool TryReadActive(out bool active);
    }

    public interface IChapter3ForcedWantedDispatch
    {
        /// <summary>
        /// sessionEpoch and loadEpoch together tag the dispatch.
        /// ILocalPressureTierTransitionSink.ResetForEpoch and custody evidence take the same pair.
        /// </summary>
        bool TryDispatch(string playerId, Guid sessionEpoch, long loadEpoch, string correlationId, out NativeLawResponseResult result);
    }

    public interface IChapter3PlayerExposureReader
    {
        bool TryRead(out Chapter3PlayerExposure exposure);
    }

    public interface IChapter3PursuitHold
    {
        bool TryRead(out int pursuitLevel, out float timeSinceSighted, out float searchTime);
        /// <summary>
        /// Only timeSinceSighted can be written; level and search time are read-only here.
        /// </summary>
        bool TryWriteTimeSinceSighted(float value);
    }

    public interface IChapter3WantedWriter
    {
        /// <summary>
        /// Returns the level as well as success, so it can be compared with
        /// Chapter3PursuitLevels.Arresting (2).
        /// </summary>
        bool TrySetArresting(out int readBackLevel);
    }

    public interface IRelease1ProtectionCheckpointWorld
    {
        /// <summary>
        /// To put states back with TryRestoreEnabled, read the mask before disabling. A mask read
        /// afterwards describes the disabled state.
        /// </summary>
        bool TryDisableAllCheckpoints();
        bool TryReadEnabled(out int mask);
        bool TryRestoreEnabled(int mask);
    }

    public interface IRelease1ChiefProtectionQa
    {
        Chapter3QaResult QaProtectionOffer();
        Chapter3QaResult QaProtectionLapse();
        OrganizedCrime.Model.Release1ChiefProtectionSnapshot QaProtectionSnapshot();
    }

    public interface IRelease1ChiefForcedWantedQa
    {
        /// <summary>
        /// Age is given in hours as a double, so fractions of an hour are allowed.
        /// </summary>
        Chapter3QaResult QaLockdownAge(double hours);
        Release1ChiefForcedWantedSnapshot QaForcedWantedSnapshot();
    }
}
