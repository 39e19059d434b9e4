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
        Release1StoryStoreUpdateResult Update(Release1StoryState state);
    }

    public interface IRelease1StoryRepositoryFactory
    {
        /// <summary>
        /// One repository per save folder, as with Chapter 3.
        /// </summary>
        IRelease1StoryRepository Create(string activeSaveFolder);
    }

    public interface IRelease1StorySaveFolderBoundRepository
    {
        string BoundSaveFolder { get; }
    }

    public interface IRelease1StoryRawContentPreservingRepository
    {
        /// <summary>
        /// An optional capability reached by a type test, like the bound-folder interface above.
        /// </summary>
        Release1StoryStoreUpdateResult PreserveRawContents(string rawContents);
    }

    public interface IRelease1PostBenziesUnlockReader
    {
        Release1PostBenziesUnlockReadStatus TryRead(out Release1PostBenziesUnlockSnapshot snapshot);
    }

    // The shared-world cartel facts Chapter 3 asks of the post-Benzies layer.
    public interface IRelease1CartelStatusSource
    {
        Release1CartelStatusReadStatus TryRead(out Release1CartelStatus status);
    }

    // --- Witnesses -----------------------------------------------------------


    public interface IRelease1PresentationCommandSink
    {
        bool TryInvoke(Release1PresentationCommand command);
    }

    // --- Small-courtesy consumer seams ---------------------------------------

    public interface IRelease1SmallCourtesyDropSubscription : IDisposable
    {
        /// <summary>
        /// Being IDisposable, a holder can release it with using or Dispose.
        /// </summary>
        string DeadDropGuid { get; }
    }

    internal interface IRelease1SmallCourtesyCloseRegistration
    {
        bool TryRemove();
    }

    // --- Post-Benzies messaging and phone seams ------------------------------

    public interface IRelease1MessagingNpc
    {
        /// <summary>
        /// Responses are keyed by string; TryGetResponse reports a missing label through its bool.
        /// </summary>
        IReadOnlyDictionary<string, S1API.Messaging.Response> LoadedResponses { get; }
        bool TryGetResponse(
            string label,
            out S1API.Messaging.Response response);
    }

    public interface IRelease1PayphoneCue : IDisposable
    {
        /// <summary>
        /// All three calls take a correlationId, so a cue can be ended or reconciled under the same
        /// id it was shown with.
        /// </summary>
        bool TryShow(string correlationId);
        void End(string correlationId);
        void Reconcile(string correlationId);
    }

    public interface IRelease1PhoneCallQueue
    {
        /// <summary>
        /// Invoke returns nothing, so IsAvailable is the check to make first for the same request.
        /// </summary>
        bool IsAvailable(Release1PhoneCallRequest request);
        void Invoke(Release1PhoneCallRequest request);
    }
}
