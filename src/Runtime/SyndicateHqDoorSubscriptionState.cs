/*
 * Tracks HQ door listener registrations together with a generation counter and detach and dispose
 * flags. Each attach or detach request bumps the generation. After a detach request, attaching is
 * allowed again only once every registration has been removed.
 */
using System;

namespace OrganizedCrime.Runtime;

public sealed class SyndicateHqDoorSubscriptionState
{
    private readonly SyndicateHqListenerRegistry _registry = new();
    private bool _detachRequested;
    private bool _disposed;

    public long Generation { get; private set; }
    public int SubscriptionCount => _registry.Count;
    public bool IsDetachRequested => _detachRequested;
    public bool IsDisposed => _disposed;
    public bool CanAttach => !_disposed && (!_detachRequested || SubscriptionCount <= 0);

    public bool TryTrack(ISyndicateHqListenerRegistration registration)
    {
        return _registry.TryTrack(registration);
    }

    public long BeginAttach()
    {
        _detachRequested = false;
        // Pre-increment returns the new value, so the first attach yields generation 1.
        return ++Generation;
    }

    public void RequestDetach()
    {
        _detachRequested = true;
        ++Generation;
    }

    public bool TryRemoveAll(Action<string> log = null) { return _registry.RemoveAll(log); }

    public void MarkDisposed() { _disposed = true; }
}
