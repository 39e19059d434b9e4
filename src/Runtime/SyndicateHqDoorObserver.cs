/*
 * Scans the active scene for interactable objects that sit under an object named Nightclub,
 * fingerprints each one by shell path, door path and position, and lets the static Check accept
 * exactly one HQ door. TryAttach resolves that door and takes a generation from the subscription
 * state. It adds a listener that reports the fingerprint and generation it was created with, then
 * records the fingerprint as current. IsCurrent lets the receiver compare that pair against the
 * live attach. Detach and TryDispose hand removal to the subscription state and clear or mark
 * state only when removal succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Interaction;
using OrganizedCrime.Model;
using UnityEngine;
using UnityEngine.Events;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Finds the HQ door (the one side door of the Nightclub shell), listens on its
/// native interaction and passes each interaction on with the fingerprint and generation it was
/// attached under, so the runtime can ignore an interaction from a stale attach.
/// </summary>
public sealed class SyndicateHqDoorObserver : ISyndicateHqDoorSource
{
    /// <summary>
    /// FindShell compares each ancestor's name to ShellName by exact equality, while Check accepts
    /// DoorName only as the last segment of a door's path.
    /// </summary>
    public const string ShellName = "Nightclub";
    public const string DoorName = "OC_SyndicateHQ_Door";

    private readonly Action<SyndicateHqDoorFingerprint, long> _onInteraction;
    private readonly Action<string> _warn;
    private readonly SyndicateHqDoorSubscriptionState _subscriptions = new();

    public SyndicateHqDoorObserver(Action<SyndicateHqDoorFingerprint, long> onInteraction, Action<string> warn)
    {
        _onInteraction = onInteraction ?? throw new ArgumentNullException(nameof(onInteraction));
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    public OrganizedCrimeTimingReceipts Timing { get; init; } = OrganizedCrimeTimingReceipts.Disabled;

    public SyndicateHqDoorFingerprint? CurrentFingerprint { get; private set; }

    public long Generation => _subscriptions.Generation;

    public int SubscriptionCount => _subscriptions.SubscriptionCount;

    public bool IsDisposed => _subscriptions.IsDisposed;

    public bool TryResolveFresh(out SyndicateHqDoorFingerprint fingerprint)
    {
        // The out value is assigned only to satisfy the language and means nothing when the method
        // returns false.
        fingerprint = null!;
        if (!TryResolve(out var resolution))
        {
            return false;
        }

        fingerprint = resolution.Fingerprint;
        return true;
    }

    public bool TryAttach()
    {
        // A second attach is refused while any listener is still tracked, so this observer never
        // puts two of its listeners on the door.
        if (!_subscriptions.CanAttach || SubscriptionCount > 0)
        {
            return false;
        }

        if (!TryResolve(out var resolution))
        {
            return false;
        }

        // The handler closes over these locals, so an earlier listener keeps reporting its own
        // fingerprint and generation after a later attach.
        var generation = _subscriptions.BeginAttach();
        var fingerprint = resolution.Fingerprint;
        UnityAction handler = () => _onInteraction(fingerprint, generation);
        var door = resolution.InteractableObject;
        door.onInteractStart.AddListener(handler);
        // If tracking is refused, the listener is removed again at once, because Detach can only
        // remove listeners that the subscription state tracks.
        if (!_subscriptions.TryTrack(new DoorListener(door, handler)))
        {
            door.onInteractStart.RemoveListener(handler);
            return false;
        }

        // The fingerprint becomes current only once its listener is both added and tracked.
        CurrentFingerprint = fingerprint;
        return true;
    }

    public bool Detach()
    {
        _subscriptions.RequestDetach();
        // If removal fails, CurrentFingerprint keeps its value and the failure goes to the warn
        // callback.
        var removed = _subscriptions.TryRemoveAll(_warn);
        if (removed)
        {
            CurrentFingerprint = null;
        }

        return removed;
    }

    /// <summary>
    /// An interaction counts only when its generation equals Generation, its fingerprint equals
    /// CurrentFingerprint and a listener is still tracked; a handler from an earlier attach with
    /// another generation fails here.
    /// </summary>
    public bool IsCurrent(SyndicateHqDoorFingerprint fingerprint, long generation) =>
        fingerprint is not null
        && generation == Generation
        && fingerprint == CurrentFingerprint
        && SubscriptionCount > 0;

    public bool TryDispose()
    {
        if (_subscriptions.IsDisposed)
        {
            return true;
        }

        // Disposal is marked only after a successful detach, so a failed detach leaves the
        // observer able to try again.
        if (!Detach())
        {
            return false;
        }

        _subscriptions.MarkDisposed();
        return true;
    }

    /// <summary>
    /// A load replaces the scene's door, so the listener on the old one is removed (or counted as
    /// gone with it) and the fingerprint is dropped until the next attach.
    /// </summary>
    public void EvictRetainedForLoad()
    {
        Detach();
    }

    private bool TryResolve(out SyndicateHqDoorResolution resolution)
    {
        resolution = null!;
        SyndicateHqDoorResolution? found = null;
        // Measure runs the scene scan inside the lambda, which is why the result comes back
        // through the captured variable.
        Timing.Measure("hq-door/resolve", () => found = ResolveScene());
        if (found is null)
        {
            return false;
        }

        resolution = found;
        return true;
    }

    private SyndicateHqDoorResolution? ResolveScene()
    {
        var resolutions = new List<SyndicateHqDoorResolution>();
        var shells = new List<string>();
        // Passing false leaves out inactive objects, so a disabled door is never a candidate.
        foreach (var door in UnityEngine.Object.FindObjectsOfType<InteractableObject>(false))
        {
            // The comparison uses Unity's null check, which also catches objects that were
            // destroyed but not yet collected.
            var shell = door == null ? null : FindShell(door.transform);
            if (shell is null)
            {
                continue;
            }

            // Shell paths are kept distinct, so several doors in one shell count as one shell,
            // while two Nightclub objects at different paths count as two.
            var shellPath = PathOf(shell);
            if (!shells.Contains(shellPath))
            {
                shells.Add(shellPath);
            }

            var position = door.transform.position;
            resolutions.Add(new SyndicateHqDoorResolution(
                new SyndicateHqDoorFingerprint(shellPath, PathOf(door.transform), new SyndicateHqVector3(position.x, position.y, position.z)),
                door));
        }

        var check = Check(new SyndicateHqSceneSnapshot(shells, resolutions.Select(candidate => candidate.Fingerprint).ToArray()));
        if (!check.Accepted)
        {
            return null;
        }

        // The accepted door was taken from these same fingerprints, so a matching resolution is
        // always found.
        return resolutions.First(candidate => candidate.Fingerprint == check.Door);
    }

    /// <summary>
    /// Accepts only one Nightclub shell holding exactly one door named as the HQ door, with a
    /// finite position; anything else (no shell, two shells, no door, two doors) is refused, so the
    /// HQ never binds to a look-alike.
    /// </summary>
    internal static SyndicateHqIdentityCheckResult Check(SyndicateHqSceneSnapshot scene)
    {
        // For example, a scene with no Nightclub shell gives a count of 0 and is rejected here.
        if (scene.ShellPaths.Count != 1)
        {
            return SyndicateHqIdentityCheckResult.Reject($"Expected one Nightclub shell, found {scene.ShellPaths.Count}.");
        }

        // The leading slash makes the name match only as a whole segment, so
        // "A/OC_SyndicateHQ_Door" matches and "A/XOC_SyndicateHQ_Door" does not.
        var doors = scene.Doors
            .Where(door => door.ShellPath == scene.ShellPaths[0]
                && door.DoorPath.EndsWith("/" + DoorName, StringComparison.Ordinal))
            .ToArray();
        if (doors.Length != 1)
        {
            return SyndicateHqIdentityCheckResult.Reject($"Expected one HQ door in the Nightclub shell, found {doors.Length}.");
        }

        return doors[0].Position.IsFinite
            ? SyndicateHqIdentityCheckResult.Accept(doors[0])
            : SyndicateHqIdentityCheckResult.Reject("The HQ door position was not finite.");
    }

    private static Transform? FindShell(Transform? transform)
    {
        // The walk starts at the door itself and goes up, so the nearest object named Nightclub,
        // the door included, is taken as the shell.
        for (var current = transform; current != null; current = current.parent)
        {
            if (current.name == ShellName)
            {
                return current;
            }
        }

        return null;
    }

    private static string PathOf(Transform transform)
    {
        var names = new List<string>();
        // Each parent is inserted at the front, so the path reads from the root down, such as
        // "Root/Nightclub/OC_SyndicateHQ_Door".
        for (var current = transform; current != null; current = current.parent)
        {
            names.Insert(0, current.name);
        }

        return string.Join("/", names);
    }

    /// <summary>
    /// One listener on one door's interaction event. A destroyed door took its listener with it,
    /// so removal then counts as done.
    /// </summary>
    private sealed class DoorListener : ISyndicateHqListenerRegistration
    {
        private readonly InteractableObject _door;
        private readonly UnityAction _handler;

        public DoorListener(InteractableObject door, UnityAction handler)
        {
            _door = door;
            _handler = handler;
            // The identity is built from the native object pointer together with the event name.
            StableIdentity = "hq-door:" + door.Pointer + ":onInteractStart";
        }

        public string StableIdentity { get; }

        public bool TryRemove(out string failure)
        {
            failure = null!;
            // A destroyed door took its listener with it, so there is nothing left to remove.
            if (_door == null)
            {
                return true;
            }

            _door.onInteractStart.RemoveListener(_handler);
            return true;
        }
    }
}
