using System;
using OrganizedCrime.Model;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Answers whether the story has opened the HQ to the player yet.
/// </summary>
public interface ISyndicateHqUnlockAuthority
{
    bool IsUnlocked(out string reason);
}

/// <summary>
/// The HQ door's state machine: a door interaction shows the locked or enter prompt, E takes the
/// player into the pocket, and E at the exit door (or TryExit) brings him back to where he stood
/// outside. Only the authoritative host with a ready host context moves the player.
/// </summary>
public sealed class SyndicateHqRuntimeService
{
    /// <summary>
    /// How long the locked or fault prompt stays before it closes by itself.
    /// </summary>
    public const float NoticeSeconds = 4f;

    private readonly IRelease1StoryHostContext _context;
    private readonly ISyndicateHqUnlockAuthority _unlock;
    private readonly SyndicateHqDoorObserver _observer;
    private readonly SyndicateHqInteriorRuntime _interior;
    private readonly SyndicateHqNativePlayerTransport _transport;
    private readonly Action<string> _warn;
    private SyndicateHqExteriorReturnState? _return;
    private string _notice = string.Empty;
    private float _noticeLeft;
    private bool _suspendedForSave;
    private SyndicateHqVector3 _savedInside;

    public SyndicateHqRuntimeService(
        IRelease1StoryHostContext context,
        ISyndicateHqUnlockAuthority unlock,
        SyndicateHqDoorObserver observer,
        SyndicateHqInteriorRuntime interior,
        SyndicateHqNativePlayerTransport transport,
        Action<string> warn)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _unlock = unlock ?? throw new ArgumentNullException(nameof(unlock));
        _observer = observer ?? throw new ArgumentNullException(nameof(observer));
        _interior = interior ?? throw new ArgumentNullException(nameof(interior));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    public SyndicateHqEntryState State { get; private set; } = SyndicateHqEntryState.Detached;

    public bool IsInside => State == SyndicateHqEntryState.Inside;

    public bool IsDisposed => State == SyndicateHqEntryState.Disposed;

    /// <summary>
    /// Set when teardown could not remove every door listener; the service then stays inert until
    /// a later TryDispose succeeds.
    /// </summary>
    public bool IsTeardownBlocked { get; private set; }

    public SyndicateHqPromptKind Prompt => State switch
    {
        SyndicateHqEntryState.LockedPrompt => SyndicateHqPromptKind.Locked,
        SyndicateHqEntryState.EnterPrompt => SyndicateHqPromptKind.Enter,
        SyndicateHqEntryState.Inside when _interior.IsNearExit(_transport) => SyndicateHqPromptKind.Exit,
        SyndicateHqEntryState.Faulted => SyndicateHqPromptKind.Fault,
        _ => SyndicateHqPromptKind.None,
    };

    /// <summary>
    /// Ignored unless it comes from the door and generation the observer is attached to now and
    /// the player is waiting at the door; returns whether it opened a prompt.
    /// </summary>
    public bool HandleDoorInteraction(SyndicateHqDoorFingerprint fingerprint, long generation)
    {
        if (IsTeardownBlocked || State != SyndicateHqEntryState.AwaitingDoor || !_observer.IsCurrent(fingerprint, generation))
        {
            return false;
        }

        if (!_unlock.IsUnlocked(out var reason))
        {
            ShowNotice(SyndicateHqEntryState.LockedPrompt, reason);
            return true;
        }

        State = SyndicateHqEntryState.EnterPrompt;
        return true;
    }

    public void Update()
    {
        if (IsTeardownBlocked || IsDisposed)
        {
            return;
        }

        switch (State)
        {
            case SyndicateHqEntryState.Detached:
                if (_interior.IsBuilt && _observer.TryAttach())
                {
                    State = SyndicateHqEntryState.AwaitingDoor;
                }

                break;
            case SyndicateHqEntryState.LockedPrompt:
            case SyndicateHqEntryState.Faulted:
                _noticeLeft -= Time.deltaTime;
                if (_noticeLeft <= 0f || Input.GetKeyDown(KeyCode.Escape))
                {
                    State = _observer.SubscriptionCount > 0 ? SyndicateHqEntryState.AwaitingDoor : SyndicateHqEntryState.Detached;
                }

                break;
            case SyndicateHqEntryState.EnterPrompt:
                if (Input.GetKeyDown(KeyCode.E))
                {
                    TryEnter();
                }
                else if (Input.GetKeyDown(KeyCode.Escape))
                {
                    State = SyndicateHqEntryState.AwaitingDoor;
                }

                break;
            case SyndicateHqEntryState.Inside:
                if (Input.GetKeyDown(KeyCode.E) && _interior.IsNearExit(_transport))
                {
                    TryExit();
                }

                break;
        }
    }

    private bool TryEnter()
    {
        if (_context.TryRead(out var host) != Release1StoryHostContextReadStatus.Ready)
        {
            ShowNotice(SyndicateHqEntryState.Faulted, "The HQ can only be entered by the host of this save.");
            return false;
        }

        var door = _observer.CurrentFingerprint;
        _transport.TryReadPlayerPosition(out var outside);
        _return = new SyndicateHqExteriorReturnState(
            outside is { IsFinite: true } ? outside : null,
            door is { Position.IsFinite: true } ? _transport.AccessPointFor(door.Position) : null,
            host.SessionEpoch,
            host.LoadEpoch,
            host.PlayerId);
        State = SyndicateHqEntryState.Entering;
        var reason = "the interior is not built.";
        if (!_interior.TryGetEntrySpawn(out var spawn) || !_transport.TryTeleport(spawn, out reason))
        {
            _return = null;
            _warn("Syndicate HQ entry failed: " + reason);
            ShowNotice(SyndicateHqEntryState.Faulted, "The HQ could not be entered.");
            return false;
        }

        State = SyndicateHqEntryState.Inside;
        return true;
    }

    /// <summary>
    /// Takes the player back out: to where he stood before entering when that belongs to this
    /// session and load, otherwise to the door's access point. Returns false when he is not inside
    /// or no safe return exists.
    /// </summary>
    public bool TryExit()
    {
        if (State != SyndicateHqEntryState.Inside)
        {
            return false;
        }

        State = SyndicateHqEntryState.Exiting;
        var path = ReturnPath(out var target);
        var reason = "no safe return position was found.";
        if (path == SyndicateHqReturnPath.NoSafeReturn || !_transport.TryTeleport(target, out reason))
        {
            State = SyndicateHqEntryState.Inside;
            _warn("Syndicate HQ exit failed: " + reason);
            return false;
        }

        _return = null;
        State = _observer.SubscriptionCount > 0 ? SyndicateHqEntryState.AwaitingDoor : SyndicateHqEntryState.Detached;
        return true;
    }

    internal SyndicateHqReturnPath ReturnPath(out SyndicateHqVector3 target)
    {
        target = default;
        var saved = _return;
        if (saved is null)
        {
            return SyndicateHqReturnPath.NoSafeReturn;
        }

        var sameSession = _context.TryRead(out var host) == Release1StoryHostContextReadStatus.Ready
            && host.SessionEpoch == saved.SessionEpoch
            && host.LoadEpoch == saved.LoadEpoch
            && host.PlayerId == saved.CanonicalPlayerId;
        if (sameSession && saved.CapturedPosition is { IsFinite: true } captured)
        {
            target = captured;
            return SyndicateHqReturnPath.CapturedExteriorPosition;
        }

        var door = _observer.CurrentFingerprint;
        if (door is { Position.IsFinite: true })
        {
            target = _transport.AccessPointFor(door.Position);
            return SyndicateHqReturnPath.DoorAccessPoint;
        }

        if (saved.AccessPointPosition is { IsFinite: true } access)
        {
            target = access;
            return SyndicateHqReturnPath.DoorAccessPoint;
        }

        return SyndicateHqReturnPath.NoSafeReturn;
    }

    /// <summary>
    /// The game saves the player's position; a save taken inside would load him into the pocket
    /// with no HQ around it, so he is stood outside for the save and put back after.
    /// </summary>
    public void OnSaveStart()
    {
        if (IsInside && ReturnPath(out var outside) != SyndicateHqReturnPath.NoSafeReturn
            && _transport.TryReadPlayerPosition(out var inside) && _transport.TryTeleport(outside, out _))
        {
            _suspendedForSave = true;
            _savedInside = inside;
        }
    }

    public void OnSaveComplete()
    {
        if (_suspendedForSave)
        {
            _suspendedForSave = false;
            _transport.TryTeleport(_savedInside, out _);
        }
    }

    /// <summary>
    /// The world is about to be replaced: the door listener and the pocket go, and the player's
    /// return state no longer applies.
    /// </summary>
    public void OnPreLoad()
    {
        if (IsDisposed)
        {
            return;
        }

        _observer.EvictRetainedForLoad();
        _interior.Destroy();
        _return = null;
        _suspendedForSave = false;
        State = SyndicateHqEntryState.Detached;
    }

    /// <summary>
    /// Builds the pocket before the storage completes its load, so the closets have a room to
    /// stand in. False keeps the door step of this load from running.
    /// </summary>
    public bool PrepareLoadComplete()
    {
        if (IsDisposed || IsTeardownBlocked)
        {
            return false;
        }

        if (!_interior.TryEnsureBuilt(out var reason))
        {
            _warn("Syndicate HQ interior was not built: " + reason);
            State = SyndicateHqEntryState.Faulted;
            _noticeLeft = 0f;
            return false;
        }

        return true;
    }

    public void OnLoadComplete()
    {
        if (!IsDisposed && _observer.TryAttach())
        {
            State = SyndicateHqEntryState.AwaitingDoor;
        }
    }

    public void OnPreSceneChange()
    {
        if (IsInside)
        {
            TryExit();
        }

        OnPreLoad();
    }

    public void OnGUI()
    {
        var kind = Prompt;
        if (kind == SyndicateHqPromptKind.None)
        {
            return;
        }

        var (body, action) = kind switch
        {
            SyndicateHqPromptKind.Locked => (_notice, "[Esc] Close"),
            SyndicateHqPromptKind.Enter => ("Syndicate HQ. The family's door is open to you.", "[E] Enter    [Esc] Leave"),
            SyndicateHqPromptKind.Exit => ("Back out to the street.", "[E] Leave the HQ"),
            _ => (_notice, "[Esc] Close"),
        };
        var x = (Screen.width - SyndicateHqPromptLayout.Width) / 2f;
        var y = Screen.height - SyndicateHqPromptLayout.Height - 40f;
        GUI.Box(new Rect(x, y, SyndicateHqPromptLayout.Width, SyndicateHqPromptLayout.Height), GUIContent.none);
        GUI.Label(
            new Rect(x + 16f, y + 12f, SyndicateHqPromptLayout.Width - 32f, SyndicateHqPromptLayout.Height - SyndicateHqPromptLayout.ActionHeight - 12f),
            body,
            new GUIStyle(GUI.skin.label) { fontSize = SyndicateHqPromptLayout.BodyFontSize, wordWrap = true });
        GUI.Label(
            new Rect(x + 16f, y + SyndicateHqPromptLayout.Height - SyndicateHqPromptLayout.ActionHeight, SyndicateHqPromptLayout.Width - 32f, SyndicateHqPromptLayout.ActionHeight),
            action,
            new GUIStyle(GUI.skin.label) { fontSize = SyndicateHqPromptLayout.ActionFontSize });
    }

    /// <summary>
    /// Removes the door listener and the pocket. A listener that cannot be removed blocks the
    /// teardown and keeps the service inert; a later call retries.
    /// </summary>
    public bool TryDispose()
    {
        if (IsDisposed)
        {
            return true;
        }

        if (IsInside)
        {
            TryExit();
        }

        if (!_observer.TryDispose())
        {
            IsTeardownBlocked = true;
            return false;
        }

        _interior.Destroy();
        IsTeardownBlocked = false;
        State = SyndicateHqEntryState.Disposed;
        return true;
    }

    private void ShowNotice(SyndicateHqEntryState state, string text)
    {
        _notice = text;
        _noticeLeft = NoticeSeconds;
        State = state;
    }
}
