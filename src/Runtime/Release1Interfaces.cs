/*
 * Declares the ports the Release 1 story layer uses: story persistence, unlock and host-context
 * reads, native law response, local pressure state and evidence, cartel status, checkpoint
 * protection, presentation commands, chief officers, QA hooks, small-courtesy subscriptions, and
 * messaging and phone seams. The story repository set mirrors the Chapter 3 one, with a factory
 * keyed on the active save folder, a bound-folder report and raw-content preservation. Session
 * epoch and load epoch travel together as a Guid and a long through the evidence writer and
 * tier-transition sink.
 */
#nullable enable annotations
#nullable disable warnings
// Interfaces for the post-Benzies Release 1 story layer. They put each
// external side effect behind a testable boundary.
namespace OrganizedCrime.Runtime
{
    using System;
    using System.Collections.Generic;
    using OrganizedCrime.Model;
    using OrganizedCrime.Persistence;

    public interface IRelease1StoryRepository
    {
        Release1StoryStoreLoadResult Load();
        /// <summary>
        /// Update takes the whole Release1StoryState, as the Chapter 3 repository does with its own
        /// state.
        /// </summary>
        Release1StoryStoreUpdateResult Update(Release1StoryState state);
    }

    public interface IRelease1StoryRepositoryFactory
    {
        IRelease1StoryRepository Create(string activeSaveFolder);
    }

    public interface IRelease1StorySaveFolderBoundRepository
    {
        string BoundSaveFolder { get; }
    }

    public interface IRelease1StoryRawContentPreservingRepository
    {
        Release1StoryStoreUpdateResult PreserveRawContents(string rawContents);
    }

    public interface IRelease1PostBenziesUnlockReader
    {
        /// <summary>
        /// The read comes back as a status enum plus an out snapshot.
        /// </summary>
        Release1PostBenziesUnlockReadStatus TryRead(out Release1PostBenziesUnlockSnapshot snapshot);
    }

    public interface IRelease1StoryHostContext
    {
        Release1StoryHostContextReadStatus TryRead(out Release1StoryHostContextSnapshot snapshot);
    }

    public interface INativeLawResponseAdapter
    {
        /// <summary>
        /// Takes a single request object and returns a NativeLawResponseResult, the same result
        /// type that IChapter3ForcedWantedDispatch hands out.
        /// </summary>
        NativeLawResponseResult TryRequest(NativeLawResponseRequest request);
    }

    public interface ILocalPressureRuntimeCensusSource
    {
        bool TryReadSnapshot(out LocalPressureRuntimeCensusSnapshot snapshot);
    }

    public interface ILocalPressureStateRepository
    {
        LocalPressureStoreLoadResult Load();
        /// <summary>
        /// Load returns a store result, while Update takes one LocalPressurePlayerRecord rather
        /// than a whole state.
        /// </summary>
        LocalPressureStoreUpdateResult Update(LocalPressurePlayerRecord record);
    }

    public interface ILocalPressureCustodyEvidenceWriter
    {
        /// <summary>
        /// TryGetActiveEvidenceSnapshot reports through a bool. TryApplyCustodyEvidence needs the
        /// session and load epoch alongside the evidence and returns a
        /// LocalPressureEvidenceWriteResult.
        /// </summary>
        bool TryGetActiveEvidenceSnapshot(out LocalPressureActiveEvidenceSnapshot snapshot);
        LocalPressureEvidenceWriteResult TryApplyCustodyEvidence(
            CustodyEntryEvidence evidence,
            Guid sessionEpoch,
            long loadEpoch);
    }

    public interface ILocalPressureTierTransitionSink
    {
        void Publish(LocalPressureTierTransitionNotification notification);
        /// <summary>
        /// ResetForEpoch is given a session and load epoch pair. Publish returns nothing, so the
        /// sink gives the caller no delivery outcome.
        /// </summary>
        void ResetForEpoch(Guid sessionEpoch, long loadEpoch);
    }

    // The shared-world cartel facts Chapter 3 asks of the post-Benzies layer.
    public interface IRelease1CartelStatusSource
    {
        Release1CartelStatusReadStatus TryRead(out Release1CartelStatus status);
    }

    // --- Witnesses -----------------------------------------------------------

    public interface IRelease1ProtectionCheckpointWorld
    {
        bool TryDisableAllCheckpoints();
        /// <summary>
        /// TryReadEnabled returns an int mask that TryRestoreEnabled accepts back, so a caller can
        /// read the mask before TryDisableAllCheckpoints and restore it afterwards.
        /// </summary>
        bool TryReadEnabled(out int mask);
        bool TryRestoreEnabled(int mask);
    }

    public interface IRelease1PresentationCommandSink
    {
        bool TryInvoke(Release1PresentationCommand command);
    }

    // --- Chief officers and protection ----------------------------------------

    public interface IOcOfficerWorld
    {
        bool IsHost { get; }

        /// <summary>
        /// Every member here except IsHost returns an OcOfficerWorldStatus, with results and
        /// failure detail passed through out parameters.
        /// </summary>
        OcOfficerWorldStatus TryReadGameMinutes(out double minutes);

        OcOfficerWorldStatus TryEnsureTemplate(
            string templateId,
            out OcOfficerTemplateStatus status,
            out string detail);

        /// <summary>
        /// Returns an OcOfficerCloneRef that the read, bind, remove and unmap methods all take.
        /// </summary>
        OcOfficerWorldStatus TrySpawnClone(
            OcOfficerPosition position,
            string cloneId,
            out OcOfficerCloneRef clone,
            out string detail);

        OcOfficerWorldStatus TryReadKnockedOut(
            OcOfficerCloneRef clone,
            out bool knockedOut);

        OcOfficerWorldStatus TryReadClonePosition(
            OcOfficerCloneRef clone,
            out OcOfficerPosition position);

        OcOfficerWorldStatus TryReadBehaviourState(
            OcOfficerCloneRef clone,
            out string activeBehaviour,
            out bool checkpointActive);

        /// <summary>
        /// ocCheckpoint and nativeCheckpoint are typed as object, so the interface itself does not
        /// constrain what is passed.
        /// </summary>
        OcOfficerWorldStatus TryReadBoundState(
            OcOfficerCloneRef clone,
            object ocCheckpoint,
            out OcOfficerBoundState state);

        OcOfficerWorldStatus TryReadBehaviourDiagnostics(
            OcOfficerCloneRef clone,
            object ocCheckpoint,
            out OcOfficerBehaviourDiagnostics diagnostics);

        /// <summary>
        /// standPoint is declared nullable, so a bind can be requested without one.
        /// </summary>
        OcOfficerWorldStatus TryBindToCheckpoint(
            OcOfficerCloneRef clone,
            object nativeCheckpoint,
            OcOfficerPosition? standPoint,
            out string detail);

        OcOfficerWorldStatus TryRemoveClone(
            OcOfficerCloneRef clone,
            out string detail);

        OcOfficerWorldStatus TryDestroyTemplate(out string detail);

        OcOfficerWorldStatus TryClearSwapMap(out string detail);

        OcOfficerWorldStatus TryUnmapClone(
            OcOfficerCloneRef clone,
            out string detail);

        OcOfficerWorldStatus TryReadNativeLeak(
            string nativeLabel,
            out bool leaked,
            out string detail);

        OcOfficerWorldStatus TryReadTemplateStatus(
            out OcOfficerTemplateStatus status);

        OcOfficerWorldStatus TryReadNativeCounts(
            out OcOfficerNativeCounts counts);

        OcOfficerWorldStatus TryReadPlayerPose(
            out OcOfficerPosition position,
            out float yawDegrees);
    }

    public interface IRelease1ChiefProtectionQa
    {
        Chapter3QaResult QaProtectionOffer();
        Chapter3QaResult QaProtectionLapse();
        OrganizedCrime.Model.Release1ChiefProtectionSnapshot QaProtectionSnapshot();
    }

    public interface IRelease1ChiefForcedWantedQa
    {
        Chapter3QaResult QaLockdownAge(double hours);
        Release1ChiefForcedWantedSnapshot QaForcedWantedSnapshot();
    }

    // --- Small-courtesy consumer seams ---------------------------------------

    public interface IRelease1SmallCourtesyDropSubscription : IDisposable
    {
        /// <summary>
        /// Because it is IDisposable, a subscription can be released with Dispose or a using
        /// statement; DeadDropGuid is a string, not a Guid.
        /// </summary>
        string DeadDropGuid { get; }
    }

    internal interface IRelease1SmallCourtesyCloseRegistration
    {
        /// <summary>
        /// This interface is internal, so it is not visible outside this assembly unless friend
        /// access is granted.
        /// </summary>
        bool TryRemove();
    }

    // --- Post-Benzies messaging and phone seams ------------------------------

    public interface IRelease1MessagingNpc
    {
        /// <summary>
        /// LoadedResponses is a read-only dictionary keyed by label string and holding S1API
        /// messaging Response objects, and TryGetResponse looks one up by a label string.
        /// </summary>
        IReadOnlyDictionary<string, S1API.Messaging.Response> LoadedResponses { get; }
        bool TryGetResponse(
            string label,
            out S1API.Messaging.Response response);
    }

    public interface IRelease1PayphoneCue : IDisposable
    {
        /// <summary>
        /// Each call takes a correlation id string, and only TryShow reports an outcome; the cue is
        /// also IDisposable.
        /// </summary>
        bool TryShow(string correlationId);
        void End(string correlationId);
        void Reconcile(string correlationId);
    }

    public interface IRelease1PhoneCallQueue
    {
        bool IsAvailable(Release1PhoneCallRequest request);
        /// <summary>
        /// Invoke returns nothing, so IsAvailable, given the same request, is the only outcome this
        /// interface offers before the call.
        /// </summary>
        void Invoke(Release1PhoneCallRequest request);
    }
}
