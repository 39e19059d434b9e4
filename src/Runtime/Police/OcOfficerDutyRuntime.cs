/*
 * Holds three helpers for clone cleanup. OcOfficerGuidOwnership records guids per clone pointer
 * and releases them through a caller's deregistration, keeping any that fail so a later release
 * can retry. OcOfficerCleanupWarnings reports each clone/reason rejection once until Reset.
 * OcOfficerCopiedDuty.Disable disables a duty, removes it from the stack, and checks each step,
 * throwing if either did not take.
 */
namespace OrganizedCrime.Runtime.Police
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>Guid ownership for clones, released through a caller-supplied deregistration.</summary>
    internal sealed class OcOfficerGuidOwnership
    {
        /// <summary>
        /// Maps a clone pointer to its guids; Release drops a pointer once its set empties.
        /// </summary>
        private readonly Dictionary<long, HashSet<Guid>> _owned = new Dictionary<long, HashSet<Guid>>();

        /// <summary>
        /// Total guids across all pointers.
        /// </summary>
        internal int Count => _owned.Values.Sum(guids => guids.Count);

        internal void Track(long pointer, Guid guid)
        {
            // A zero pointer or empty guid is rejected rather than tracked.
            if (pointer == 0 || guid == Guid.Empty)
            {
                throw new ArgumentException("Clone identity unavailable.");
            }

            if (!_owned.TryGetValue(pointer, out var guids))
            {
                _owned[pointer] = guids = new HashSet<Guid>();
            }
            // A guid tracked twice for the same pointer is stored once.
            guids.Add(guid);
        }

        internal void Release(long pointer, Action<Guid, long> deregister)
        {
            if (!_owned.TryGetValue(pointer, out var guids))
            {
                return;
            }

            // Iterates a snapshot because successful guids are removed from the set during the
            // loop.
            foreach (var guid in guids.ToArray())
            {
                try
                {
                    deregister(guid, pointer);
                    // Removal happens only after deregister returns, so a throwing deregister
                    // keeps the guid owned.
                    guids.Remove(guid);
                }
                catch
                {
                    // Guid stays owned for another attempt.
                }
            }

            // The pointer entry survives while any guid failed, letting a later Release or Clear
            // retry it.
            if (guids.Count == 0)
            {
                _owned.Remove(pointer);
            }
        }

        internal void Clear(Action<Guid, long> deregister)
        {
            // Snapshots the keys because Release can remove entries from _owned.
            foreach (var pointer in _owned.Keys.ToArray())
            {
                Release(pointer, deregister);
            }
        }
    }

    /// <summary>Warns once per clone/reason for an observational cleanup rejection.</summary>
    internal sealed class OcOfficerCleanupWarnings
    {
        private readonly HashSet<(string CloneId, string Reason)> _warned =
            new HashSet<(string, string)>();

        internal void Reset()
        {
            _warned.Clear();
        }

        internal void Observe(string cloneId, string reason, Action<string> warn)
        {
            // Add returns false for a pair already warned, so repeats are dropped.
            if (!_warned.Add((cloneId, reason)))
            {
                return;
            }

            try
            {
                warn($"OC clone cleanup rejected: clone={cloneId} reason={reason}. Warning once per load per clone/reason.");
            }
            catch
            {
                // Observational only.
            }
        }
    }

    /// <summary>Deterministic copied-duty disable transaction.</summary>
    internal static class OcOfficerCopiedDuty
    {
        /// <summary>Disables the duty if enabled, removes it from the stack, and verifies both states.</summary>
        internal static bool Disable(
            Func<bool> isEnabled,
            Action disable,
            Action removeFromStack,
            Func<bool> isQueued)
        {
            // The entry state is captured before any change, so the result reports whether this
            // call did the disabling.
            var wasEnabled = isEnabled();
            if (wasEnabled)
            {
                disable();
            }
            // Re-reads the state to verify the disable; on failure it throws before touching the
            // stack.
            if (isEnabled())
            {
                throw new InvalidOperationException("Copied duty is still enabled after disable.");
            }

            // Runs even when the duty was already disabled, so a stale stack entry is still
            // removed.
            removeFromStack();
            if (isQueued())
            {
                throw new InvalidOperationException("Copied duty is still in the enabled stack.");
            }
            // True only if the duty was enabled when the call began.
            return wasEnabled;
        }
    }
}
