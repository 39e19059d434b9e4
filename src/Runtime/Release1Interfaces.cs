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
