using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

// The HQ door's fingerprint source and its listener registrations (moved here from
// Chapter3Interfaces.cs, which they do not belong to).

public interface ISyndicateHqDoorSource
{
    SyndicateHqDoorFingerprint? CurrentFingerprint { get; }

    long Generation { get; }

    int SubscriptionCount { get; }

    bool TryResolveFresh(out SyndicateHqDoorFingerprint fingerprint);

    bool TryAttach();

    bool Detach();

    /// <summary>
    /// Checks a fingerprint together with a generation, so the fingerprint and Generation
    /// should be read at the same time.
    /// </summary>
    bool IsCurrent(SyndicateHqDoorFingerprint fingerprint, long generation);

    bool TryDispose();

    void EvictRetainedForLoad();
}

public interface ISyndicateHqListenerRegistration
{
    string StableIdentity { get; }
    /// <summary>
    /// Removal can fail; the out string carries the failure.
    /// </summary>
    bool TryRemove(out string failure);
}
