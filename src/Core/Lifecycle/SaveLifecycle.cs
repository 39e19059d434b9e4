/*
 * Drives a host's save data through preload, load-complete, save-start and save-complete events,
 * reading and writing a host-owned phase only through hook delegates. Each public method first
 * returns a Disposed result when the host reports disposal. Next it checks the current phase and
 * returns a repeat or no-op result where that applies, and otherwise runs its steps. Load-complete
 * walks a ladder: context read, repository creation and folder check, persistence load, identity
 * check, then activation into the active phase, with most failures quarantining the phase.
 * Save-start stores the active phase and moves to saving. Save-complete runs the update, then
 * restores that phase on success or quarantines on failure.
 */
using System;
using System.Collections.Generic;
using OrganizedCrime.Model;

namespace OrganizedCrime.Core.Lifecycle;

/// <summary>Pure preload/load/save/not-loaded gating. Imports no Unity, MelonLoader, or
/// S1API type. Outcomes map through the host hooks (BuildResult, MapContextStatus,
/// PreserveQuarantined, AfterLoad) to a host-owned result type.</summary>
public sealed class SaveLifecycle<TPhase, TResult, TEnvelope>
    where TPhase : struct, Enum
    where TEnvelope : class
{
    /// <summary>
    /// Every delegate the ladders call unconditionally is null-checked in the constructor; the
    /// optional ones (BeforeClear, BeforeLoadGuard, AfterSave) are invoked with ?. instead.
    /// </summary>
    private readonly SaveLifecycleHooks<TPhase, TResult, TEnvelope> _hooks;
    /// <summary>
    /// Set only by OnSaveStart, at the moment the phase equals ActivePhase, and written back by a
    /// successful OnSaveComplete.
    /// </summary>
    private TPhase _phaseBeforeSave;

    public SaveLifecycle(SaveLifecycleHooks<TPhase, TResult, TEnvelope> hooks)
    {
        _hooks = hooks ?? throw new ArgumentNullException(nameof(hooks));
        // Validating each required hook up front lets the lifecycle methods call them without null
        // checks; a missing hook fails here with its dotted name, e.g. "hooks.GetPhase".
        if (hooks.GetPhase is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.GetPhase));
        }

        if (hooks.SetPhase is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.SetPhase));
        }

        if (hooks.IsDisposed is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.IsDisposed));
        }

        if (hooks.BuildResult is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.BuildResult));
        }

        if (hooks.MapContextStatus is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.MapContextStatus));
        }

        if (hooks.ReadContext is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.ReadContext));
        }

        if (hooks.CreateRepository is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.CreateRepository));
        }

        if (hooks.GetBoundSaveFolder is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.GetBoundSaveFolder));
        }

        if (hooks.SameSaveFolder is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.SameSaveFolder));
        }

        if (hooks.Load is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.Load));
        }

        if (hooks.Activate is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.Activate));
        }

        if (hooks.AfterLoad is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.AfterLoad));
        }

        if (hooks.ClearForLoad is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.ClearForLoad));
        }

        if (hooks.PreserveQuarantined is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.PreserveQuarantined));
        }

        if (hooks.CaptureSaveSnapshot is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.CaptureSaveSnapshot));
        }

        if (hooks.ClearSaveSnapshot is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.ClearSaveSnapshot));
        }

        if (hooks.SaveUpdate is null)
        {
            throw new ArgumentNullException(nameof(hooks) + "." + nameof(hooks.SaveUpdate));
        }
    }

    /// <summary>Pre-load ladder; never touches persistence. Clears host state for a fresh
    /// load unless the phase is already AwaitingLoad.</summary>
    public TResult OnPreLoad()
    {
        // The disposed check comes before any phase read, so a disposed host neither clears state
        // nor has its phase consulted.
        if (_hooks.IsDisposed())
        {
            return Build(SaveLifecycleOutcome.Disposed);
        }

        // A second preload while already AwaitingLoad returns PreLoadRepeat without running
        // BeforeClear or ClearForLoad again; this method never sets the phase itself.
        if (Is(GetPhase(), _hooks.AwaitingLoadPhase))
        {
            return Build(SaveLifecycleOutcome.PreLoadRepeat);
        }

        _hooks.BeforeClear?.Invoke();
        _hooks.ClearForLoad();
        return Build(SaveLifecycleOutcome.PreLoadOk);
    }

    /// <summary>Gating ladder; Load runs the persistence cascade and Activate applies
    /// its projection. Failures after the context read quarantine the phase.</summary>
    public TResult OnLoadComplete()
    {
        if (_hooks.IsDisposed())
        {
            return Build(SaveLifecycleOutcome.Disposed);
        }

        // BeforeLoadGuard runs before the phase is read, so any change it makes to the phase is
        // seen by the repeat check below.
        _hooks.BeforeLoadGuard?.Invoke();
        TPhase phase = GetPhase();
        // A quarantined phase is neither active nor saving, so another load-complete re-runs the
        // whole ladder.
        if (Is(phase, _hooks.ActivePhase) || Is(phase, _hooks.SavingPhase))
        {
            return Build(SaveLifecycleOutcome.LoadRepeat);
        }

        SaveLifecycleContextRead read;
        try
        {
            read = _hooks.ReadContext();
        }
        catch (Exception ex)
        {
            // From here on every failure except Pending and NotAuthoritative sets QuarantinedPhase
            // before building its result.
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.ContextFaulted, ex.Message);
        }

        // Pending and NotAuthoritative return without changing the phase, so a later load-complete
        // can retry; every other non-Ready status quarantines.
        if (read.Status == Release1StoryHostContextReadStatus.Pending)
        {
            return Build(SaveLifecycleOutcome.ContextPending);
        }

        if (read.Status == Release1StoryHostContextReadStatus.NotAuthoritative)
        {
            return Build(SaveLifecycleOutcome.NotAuthoritative);
        }

        if (read.Status != Release1StoryHostContextReadStatus.Ready)
        {
            SetPhase(_hooks.QuarantinedPhase);
            // The result for other non-Ready statuses comes from the host's MapContextStatus
            // rather than from Build, so the host picks the outcome per status.
            return _hooks.MapContextStatus(read.Status);
        }

        try
        {
            // Snapshot is dereferenced only after the status is Ready, which is when the
            // context read carries one.
            _hooks.CreateRepository(read.Snapshot!.ActiveSaveFolder);
        }
        catch (Exception ex)
        {
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.FactoryFaulted, ex.Message);
        }

        SaveLifecycleBoundFolder boundFolder;
        try
        {
            // The bound folder is read back from the host after CreateRepository rather than
            // assumed from the folder just passed in.
            boundFolder = _hooks.GetBoundSaveFolder();
        }
        catch (Exception ex)
        {
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.FactoryFaulted, ex.Message);
        }

        if (!boundFolder.IsBound)
        {
            // Folder is dereferenced below only after IsBound has been checked here.
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.RepositoryUnbound);
        }

        bool sameSaveFolder;
        try
        {
            // The host decides folder equality, so rules such as case or separator handling live
            // in SameSaveFolder.
            sameSaveFolder = _hooks.SameSaveFolder(boundFolder.Folder!, read.Snapshot!.ActiveSaveFolder);
        }
        catch (Exception ex)
        {
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.FactoryFaulted, ex.Message);
        }

        if (!sameSaveFolder)
        {
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.PathMismatch);
        }

        // The persistence cascade can throw; an escaping throw would leave the phase
        // unchanged. Quarantined instead.
        SaveLifecycleLoadAttempt<TEnvelope> load;
        try
        {
            load = _hooks.Load();
        }
        catch (Exception ex)
        {
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.LoadFaulted, ex.Message);
        }

        if (!load.Succeeded)
        {
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.LoadFailed, load.Message);
        }

        // The identity check applies only when the load reports state; Loaded(false, null, null)
        // passes straight through. Example: envelope player "A" against snapshot player "B" gives
        // IdentityMismatch and quarantine.
        if (load.HasState && load.EnvelopePlayerId != read.Snapshot!.PlayerId)
        {
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.IdentityMismatch);
        }

        // Activate and AfterLoad run outside any try, so a throw from Activate reaches the caller
        // before SetPhase(ActivePhase) runs.
        _hooks.Activate(load.Envelope, read.Snapshot!);
        SetPhase(_hooks.ActivePhase);

        // A non-null AfterLoad result replaces LoadOk; the phase is already Active either way.
        TResult? afterLoad = _hooks.AfterLoad();
        if (afterLoad is not null)
        {
            return afterLoad;
        }

        return Build(SaveLifecycleOutcome.LoadOk);
    }

    /// <summary>Captures the save snapshot and stores the phase to restore on complete.</summary>
    public TResult OnSaveStart()
    {
        if (_hooks.IsDisposed())
        {
            return Build(SaveLifecycleOutcome.Disposed);
        }

        TPhase phase = GetPhase();
        if (Is(phase, _hooks.SavingPhase))
        {
            return Build(SaveLifecycleOutcome.SaveStartRepeat);
        }

        // A quarantined phase is not saved through this path; the host's PreserveQuarantined
        // result is returned as-is and the phase is left unchanged.
        if (Is(phase, _hooks.QuarantinedPhase))
        {
            return _hooks.PreserveQuarantined();
        }

        if (!Is(phase, _hooks.ActivePhase))
        {
            return Build(SaveLifecycleOutcome.SaveInactive);
        }

        // The snapshot is captured before the phase becomes Saving, so if CaptureSaveSnapshot
        // throws, the phase is still Active.
        _phaseBeforeSave = phase;
        _hooks.CaptureSaveSnapshot();
        SetPhase(_hooks.SavingPhase);
        return Build(SaveLifecycleOutcome.SaveStartOk);
    }

    /// <summary>Runs the save update with the captured snapshot. An update that returns
    /// false or throws must not escape; the phase is quarantined instead.</summary>
    public TResult OnSaveComplete()
    {
        if (_hooks.IsDisposed())
        {
            return Build(SaveLifecycleOutcome.Disposed);
        }

        // Any phase other than Saving, including a repeat save-complete, is a no-op that leaves
        // the snapshot and phase untouched.
        if (!Is(GetPhase(), _hooks.SavingPhase))
        {
            return Build(SaveLifecycleOutcome.SaveCompleteNoop);
        }

        SaveLifecycleSaveAttempt saveAttempt;
        try
        {
            saveAttempt = _hooks.SaveUpdate();
        }
        catch (Exception ex)
        {
            // The snapshot is cleared on both failure exits and on success, so no path that has
            // run SaveUpdate leaves a captured snapshot behind.
            _hooks.ClearSaveSnapshot();
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.SaveFaulted, ex.Message);
        }

        if (!saveAttempt.Succeeded)
        {
            _hooks.ClearSaveSnapshot();
            SetPhase(_hooks.QuarantinedPhase);
            return Build(SaveLifecycleOutcome.SaveFailed, saveAttempt.Message);
        }

        // AfterSave runs before the snapshot is cleared and before the phase leaves Saving.
        _hooks.AfterSave?.Invoke();
        _hooks.ClearSaveSnapshot();
        // Restores the value stored by OnSaveStart.
        SetPhase(_phaseBeforeSave);
        return Build(SaveLifecycleOutcome.SaveCompleteOk);
    }

    private TResult Build(SaveLifecycleOutcome outcome, string? message = null)
    {
        return _hooks.BuildResult(outcome, message);
    }

    private TPhase GetPhase()
    {
        return _hooks.GetPhase();
    }

    private void SetPhase(TPhase phase)
    {
        _hooks.SetPhase(phase);
    }

    private static bool Is(TPhase left, TPhase right)
    {
        // Generic TPhase cannot use == directly, so the default equality comparer compares the
        // enum values.
        return EqualityComparer<TPhase>.Default.Equals(left, right);
    }
}

// Decode outcome of the host load cascade; EnvelopePlayerId is only consulted
// when HasState is true, and only to compare against the context snapshot's PlayerId.
public sealed record SaveLifecycleLoadAttempt<TEnvelope>(bool Succeeded, string Message, bool HasState, string? EnvelopePlayerId, TEnvelope? Envelope)
    where TEnvelope : class
{
    /// <summary>
    /// A successful load always carries an empty message; HasState says whether the envelope player
    /// id is to be checked.
    /// </summary>
    public static SaveLifecycleLoadAttempt<TEnvelope> Loaded(bool hasState, string? envelopePlayerId, TEnvelope? envelope)
    {
        return new SaveLifecycleLoadAttempt<TEnvelope>(true, string.Empty, hasState, envelopePlayerId, envelope);
    }

    /// <summary>
    /// A failed load carries no state, player id or envelope, only the message that becomes the
    /// LoadFailed result text.
    /// </summary>
    public static SaveLifecycleLoadAttempt<TEnvelope> Failed(string message)
    {
        return new SaveLifecycleLoadAttempt<TEnvelope>(false, message, false, null, null);
    }
}

// One host context read: the status and, when Ready, its Snapshot.
public sealed record SaveLifecycleContextRead(Release1StoryHostContextReadStatus Status, Release1StoryHostContextSnapshot? Snapshot);

// A repository's current bind: IsBound false collapses to the unbound quarantine,
// Folder is only consulted when IsBound is true and is what SameSaveFolder compares.
public sealed record SaveLifecycleBoundFolder(bool IsBound, string? Folder);
