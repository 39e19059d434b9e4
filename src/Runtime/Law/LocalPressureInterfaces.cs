using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

// The heat and law-response ports, moved out of Release1Interfaces.cs so they build with the heat
// runtime that implements them.
namespace OrganizedCrime.Runtime
{
    public interface INativeLawResponseAdapter
    {
        NativeLawResponseResult TryRequest(NativeLawResponseRequest request);
    }

    public interface ILocalPressureRuntimeCensusSource
    {
        bool TryReadSnapshot(out LocalPressureRuntimeCensusSnapshot snapshot);
    }

    public interface ILocalPressureStateRepository
    {
        LocalPressureStoreLoadResult Load();
        LocalPressureStoreUpdateResult Update(LocalPressurePlayerRecord record);
    }

    public interface ILocalPressureCustodyEvidenceWriter
    {
        bool TryGetActiveEvidenceSnapshot(out LocalPressureActiveEvidenceSnapshot snapshot);
        /// <summary>
        /// Evidence carries the same session and load epoch pair as the forced wanted dispatch.
        /// </summary>
        LocalPressureEvidenceWriteResult TryApplyCustodyEvidence(
            CustodyEntryEvidence evidence,
            Guid sessionEpoch,
            long loadEpoch);
    }

    public interface ILocalPressureTierTransitionSink
    {
        void Publish(LocalPressureTierTransitionNotification notification);
        void ResetForEpoch(Guid sessionEpoch, long loadEpoch);
    }
}
