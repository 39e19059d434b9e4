/*
 * Keeps listener registrations keyed by stable identity and removes them in bulk. Any registration
 * whose removal fails or throws is kept, so a later RemoveAll call retries it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Runtime;

public sealed class SyndicateHqListenerRegistry
{
    private readonly Dictionary<string, ISyndicateHqListenerRegistration> _registrations = new(StringComparer.Ordinal);

    public int Count => _registrations.Count;

    public bool TryTrack(ISyndicateHqListenerRegistration registration)
    {
        // Null, blank-identity and duplicate-identity registrations are rejected with false. Keys
        // compare ordinally, so identities differing only in case are distinct.
        if (registration == null || string.IsNullOrWhiteSpace(registration.StableIdentity) || _registrations.ContainsKey(registration.StableIdentity))
        {
            return false;
        }

        _registrations.Add(registration.StableIdentity, registration);
        return true;
    }

    public bool RemoveAll(Action<string> log = null)
    {
        // Iterates over a snapshot array so entries can be removed from the dictionary during the
        // loop.
        foreach (var entry in _registrations.ToArray())
        {
            try
            {
                if (entry.Value.TryRemove(out var failure))
                {
                    _registrations.Remove(entry.Key);
                }
                else
                {
                    log?.Invoke($"HQ listener removal remained pending for {entry.Key}: {failure ?? "unknown failure"}");
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"HQ listener removal threw for {entry.Key}: {ex.Message}");
            }
        }
        // True only when every registration, including any left over from earlier calls, is gone.
        return _registrations.Count == 0;
    }
}
