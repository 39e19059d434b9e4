/*
 * Keeps the Release 1 story state of one loaded save behind a single lock, and lets it change only
 * through validated story commands and the shared save lifecycle. The constructor wires the
 * lifecycle's hooks to the private steps below: load, activate, clear, preserve quarantined and
 * save. It also hands the mission command handler callbacks into the same fields, so both paths
 * read and write one state. Every command must pass the active-phase gate and a fresh
 * host-authority check before a transition is applied. Two revision counters track how far the
 * in-memory story runs ahead of the file, and a snapshot taken at save start is what save complete
 * writes.
 */
using OrganizedCrime.Core.Lifecycle;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime.Release1.Missions;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Holds the Release 1 story of the loaded save and moves it only through story commands. The
/// story file is read on load and written on save through the shared save lifecycle, as Chapter 3's
/// is; a file of another player or a damaged file quarantines the story, and its bytes are written
/// back unchanged on save. Acceptances are persisted at once together with their assignment, so a
/// mission never starts on an acceptance that a crash could lose.
/// </summary>
public sealed class Release1StoryRuntimeService : IDisposable
{
    /// <summary>
    /// Every public member locks this object, and the lifecycle hooks and mission callbacks run
    /// inside those locks without taking it themselves.
    /// </summary>
    private readonly object _gate = new();
    private readonly IRelease1StoryHostContext _context;
    /// <summary>
    /// Called with the save folder on each load; a null return is turned into an exception inside
    /// the CreateRepository hook.
    /// </summary>
    private readonly Func<string?, IRelease1StoryRepository> _repositoryFactory;
    private readonly SaveLifecycle<Release1StoryRuntimePhase, Release1StoryRuntimeLifecycleResult, Release1StoryEnvelope> _lifecycle;
    private readonly Release1MissionCommandHandler _missions;
    /// <summary>
    /// Replaced on each load by the factory and dropped by ClearForLoad and Dispose; while it is
    /// null no command can be persisted.
    /// </summary>
    private IRelease1StoryRepository? _repository;
    private Release1StoryRuntimePhase _phase = Release1StoryRuntimePhase.Detached;
    private bool _disposed;
    /// <summary>
    /// The story in memory, which may be ahead of the file; null outside an active load.
    /// </summary>
    private Release1StoryState? _state;
    /// <summary>
    /// The state captured at save start; SaveUpdate writes this rather than _state, so the file
    /// gets the story exactly as it stood when the save began.
    /// </summary>
    private Release1StoryState? _saveSnapshot;
    /// <summary>
    /// The host snapshot the story was activated with; its session epoch, load epoch and player id
    /// are what commands and later host reads must match.
    /// </summary>
    private Release1StoryHostContextSnapshot? _activeContext;
    /// <summary>
    /// Raw text of a file the repository refused on load, kept for PreserveQuarantined; null when
    /// the load succeeded or no text came back.
    /// </summary>
    private string? _quarantinedRawContents;
    /// <summary>
    /// Revision last known to be on file, -1 when nothing has been loaded or written; set by
    /// Activate, PersistState and SaveUpdate.
    /// </summary>
    private long _lastPersistedRevision = -1;
    /// <summary>
    /// Revision of the state in memory, -1 before activation; it moves ahead of
    /// _lastPersistedRevision when a command is applied without persisting, and the two meet again
    /// after a write.
    /// </summary>
    private long _lastAppliedRevision = -1;

    public Release1StoryRuntimeService(
        IRelease1StoryHostContext context,
        Func<string?, IRelease1StoryRepository> repositoryFactory)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _repositoryFactory = repositoryFactory ?? throw new ArgumentNullException(nameof(repositoryFactory));
        // The generic lifecycle owns the sequence of pre-load, load, save start and save complete;
        // these hooks are its only way to read or change this service's phase and fields.
        _lifecycle = new SaveLifecycle<Release1StoryRuntimePhase, Release1StoryRuntimeLifecycleResult, Release1StoryEnvelope>(
            new SaveLifecycleHooks<Release1StoryRuntimePhase, Release1StoryRuntimeLifecycleResult, Release1StoryEnvelope>
            {
                AwaitingLoadPhase = Release1StoryRuntimePhase.AwaitingLoad,
                ActivePhase = Release1StoryRuntimePhase.Active,
                SavingPhase = Release1StoryRuntimePhase.Saving,
                QuarantinedPhase = Release1StoryRuntimePhase.Quarantined,
                GetPhase = () => _phase,
                SetPhase = phase => _phase = phase,
                IsDisposed = () => _disposed,
                BuildResult = BuildLifecycleResult,
                MapContextStatus = status => Lifecycle(MapContext(status), $"Host context was {status}; the story stays inactive."),
                ReadContext = () => new SaveLifecycleContextRead(_context.TryRead(out var snapshot), snapshot),
                CreateRepository = folder => _repository = _repositoryFactory(folder)
                    ?? throw new InvalidOperationException("Story repository factory returned null."),
                GetBoundSaveFolder = () => _repository is IRelease1StorySaveFolderBoundRepository bound
                    ? new SaveLifecycleBoundFolder(true, bound.BoundSaveFolder)
                    : new SaveLifecycleBoundFolder(false, null),
                SameSaveFolder = SameSaveFolder,
                Load = LoadForLifecycle,
                Activate = (envelope, snapshot) =>
                {
                    // Example: with no stored state the envelope or its State is null, so the
                    // story starts from CreateInitial for the snapshot's player.
                    // _lastPersistedRevision stays -1 while _lastAppliedRevision takes the initial
                    // revision, so the fresh story counts as not yet written.
                    _activeContext = snapshot;
                    _state = envelope?.State ?? Release1StoryState.CreateInitial(snapshot.PlayerId);
                    _lastPersistedRevision = envelope?.State?.Revision ?? -1;
                    _lastAppliedRevision = _state.Revision;
                },
                AfterLoad = ReconcileMissionsOnLoad,
                ClearForLoad = ClearForLoad,
                PreserveQuarantined = PreserveQuarantined,
                CaptureSaveSnapshot = () => _saveSnapshot = _state,
                ClearSaveSnapshot = () => _saveSnapshot = null,
                SaveUpdate = SaveUpdate
            });
        // The handler keeps no story fields of its own: each delegate reads or writes this
        // service's state, context, revisions and phase. The gate and persist callbacks are the
        // ones TryExecute uses, so mission commands meet the same checks. The combined lambda
        // checks phase and host authority for calls that carry no command.
        _missions = new Release1MissionCommandHandler(new Release1MissionCommandContext(
            () => _state!,
            state => { _state = state; _lastAppliedRevision = state.Revision; },
            () => _activeContext!,
            () => _lastPersistedRevision,
            revision => _lastAppliedRevision = revision,
            () => _phase,
            CheckStoryCommandGate,
            CheckActiveGate,
            () => CheckActiveGate() ?? CheckCurrentAuthority(),
            CheckCurrentAuthority,
            Reject,
            TryExecuteCore,
            PersistState));
    }

    /// <summary>The shared clock of timing receipts; load and save report their cost through it.</summary>
    public OrganizedCrimeTimingReceipts Timing { get; set; } = OrganizedCrimeTimingReceipts.Disabled;

    /// <summary>
    /// Null whenever no load is active, while the story is quarantined before activation, or after
    /// Dispose.
    /// </summary>
    public Release1StoryState? State
    {
        get { lock (_gate) return _state; }
    }

    public Release1StoryRuntimePhase Phase
    {
        get { lock (_gate) return _phase; }
    }

    public Release1StoryRuntimeLifecycleResult OnPreLoad()
    {
        // The lifecycle decides repeats and ordering; this wrapper only adds the lock.
        lock (_gate) return _lifecycle.OnPreLoad();
    }

    public Release1StoryRuntimeLifecycleResult OnLoadComplete()
    {
        // The result is assigned inside the callback given to Timing.Measure, so the lock is taken
        // within the timed span; the null placeholder only satisfies definite assignment.
        Release1StoryRuntimeLifecycleResult result = null!;
        Timing.Measure("story.load", () => { lock (_gate) result = _lifecycle.OnLoadComplete(); });
        return result;
    }

    public Release1StoryRuntimeLifecycleResult OnSaveStart()
    {
        // Save start fills _saveSnapshot through CaptureSaveSnapshot, and OnSaveComplete later
        // writes that snapshot through SaveUpdate.
        lock (_gate) return _lifecycle.OnSaveStart();
    }

    public Release1StoryRuntimeLifecycleResult OnSaveComplete()
    {
        Release1StoryRuntimeLifecycleResult result = null!;
        Timing.Measure("story.save", () => { lock (_gate) result = _lifecycle.OnSaveComplete(); });
        return result;
    }

    /// <summary>
    /// Applies one story command. With persistImmediately the story file is written before the
    /// command counts as accepted; otherwise the change waits for the next save.
    /// </summary>
    public Release1StoryRuntimeCommandResult TryExecute(Release1StoryCommand command, bool persistImmediately = false)
    {
        lock (_gate) return TryExecuteCore(command, persistImmediately);
    }

    /// <summary>
    /// Builds a command for the active load and the mission's current attempt, with its logical
    /// correlation; null while no story is active.
    /// </summary>
    public Release1StoryCommand? CreateCommand(
        string missionKey,
        Release1TransitionKind kind,
        string receiptId,
        string? termsVersion = null)
    {
        lock (_gate)
        {
            // IndexOf gives a negative index for an unknown mission key, which yields null just as
            // an inactive story does.
            var index = Release1MissionCatalog.IndexOf(missionKey);
            if (_state is null || _activeContext is null || index < 0)
            {
                return null;
            }

            // The attempt is read from the stored mission, so the command and its correlation name
            // the attempt current at the time of the call. The epochs and player id copied from
            // _activeContext are what CheckStoryCommandGate compares later.
            var attempt = _state.Missions[index].Attempt;
            return new Release1StoryCommand(
                _activeContext.SessionEpoch,
                _activeContext.LoadEpoch,
                _activeContext.PlayerId,
                missionKey,
                attempt,
                kind,
                receiptId,
                Release1LogicalCorrelation.Create(_activeContext.PlayerId, missionKey, attempt, kind, receiptId).Value,
                termsVersion);
        }
    }

    /// <summary>Accepts a mission together with its assignment, then activates a primary one.</summary>
    internal Release1StoryRuntimeCommandResult TryAccept<TAssignment, TMode>(
        Release1MissionDescriptor<TAssignment, TMode> descriptor,
        Release1StoryCommand command,
        TAssignment assignment)
    {
        // Runs under the same lock as TryExecute, so no other command or lifecycle step can
        // interleave with the acceptance and its activation.
        lock (_gate) return _missions.TryExecuteAcceptanceDurably(descriptor, command, assignment);
    }

    /// <summary>Records an attempt's progress in memory; the next save writes it.</summary>
    internal Release1StoryRuntimeCommandResult TrySetProgress<TProgress>(
        Release1MissionProgressDescriptor<TProgress> descriptor,
        TProgress progress)
    {
        lock (_gate) return _missions.TrySetProgress(descriptor, progress);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Nothing is written on dispose; changes applied but not persisted are dropped.
            // _disposed makes CheckActiveGate reject every later command as Disposed, and the
            // lifecycle learns of it through IsDisposed.
            _disposed = true;
            _phase = Release1StoryRuntimePhase.Disposed;
            _state = null;
            _saveSnapshot = null;
            _activeContext = null;
            _repository = null;
            _quarantinedRawContents = null;
        }
    }

    private Release1StoryRuntimeCommandResult TryExecuteCore(Release1StoryCommand command, bool persistImmediately)
    {
        // The gate runs before the transition, so a rejected command never reaches
        // Release1StoryTransitions.
        var gate = CheckStoryCommandGate(command);
        if (gate is not null) return gate;
        // The next state comes back in applied.State; nothing here assigns it until the checks
        // below pass.
        var applied = Release1StoryTransitions.Apply(_state!, command);
        if (!applied.Accepted || applied.State is null)
        {
            return Reject(Release1StoryRuntimeRejectReason.InvalidTransition, $"{applied.RejectReason}: {applied.Message}");
        }

        // An idempotent command returns NoOp with the unchanged state. Neither revision moves and
        // nothing is written, even when persistImmediately is set.
        if (applied.Idempotent)
        {
            return new Release1StoryRuntimeCommandResult(Release1StoryCommandStatus.NoOp, Release1StoryRuntimeRejectReason.None, _state, applied.Message);
        }

        // With persistImmediately the new state reaches memory only through PersistState, after
        // the repository stored it.
        if (persistImmediately)
        {
            return PersistState(applied.State, applied.Message);
        }

        // Otherwise the change lives only in memory, and _lastAppliedRevision runs ahead of
        // _lastPersistedRevision until a save writes it.
        _state = applied.State;
        _lastAppliedRevision = applied.State.Revision;
        return new Release1StoryRuntimeCommandResult(Release1StoryCommandStatus.Accepted, Release1StoryRuntimeRejectReason.None, _state, applied.Message);
    }

    /// <summary>
    /// Writes the whole state; only a stored state replaces the one in memory, so a failed write
    /// leaves the story as it was.
    /// </summary>
    private Release1StoryRuntimeCommandResult PersistState(Release1StoryState state, string message)
    {
        // Every failure returns Reject carrying the unchanged _state. There are three cases: no
        // repository, an exception from Update, or an update result that did not succeed.
        if (_repository is null) return Reject(Release1StoryRuntimeRejectReason.RepositoryUnbound, "Story has no repository.");
        Release1StoryStoreUpdateResult update;
        try
        {
            update = _repository.Update(state);
        }
        catch (Exception exception)
        {
            return Reject(Release1StoryRuntimeRejectReason.RepositoryFaulted, exception.Message);
        }

        if (!update.Succeeded) return Reject(Release1StoryRuntimeRejectReason.SidecarSaveFailed, $"{update.FailureReason}: {update.Message}");
        // The three fields change together only after a successful write, so persisted and applied
        // revisions are equal afterwards.
        _state = state;
        _lastPersistedRevision = state.Revision;
        _lastAppliedRevision = state.Revision;
        return new Release1StoryRuntimeCommandResult(Release1StoryCommandStatus.Accepted, Release1StoryRuntimeRejectReason.None, _state, message);
    }

    private Release1StoryRuntimeCommandResult? CheckActiveGate()
    {
        // Disposal is checked first because Dispose also sets the phase, and would otherwise
        // report as Inactive. Quarantine gets its own reason, and any phase other than Active
        // rejects as Inactive.
        if (_disposed) return Reject(Release1StoryRuntimeRejectReason.Disposed, "Story runtime was disposed.");
        if (_phase == Release1StoryRuntimePhase.Quarantined) return Reject(Release1StoryRuntimeRejectReason.Quarantined, "Story is quarantined.");
        if (_phase != Release1StoryRuntimePhase.Active || _state is null) return Reject(Release1StoryRuntimeRejectReason.Inactive, "Story is not active.");
        return null;
    }

    /// <summary>A command must come from the load that is active now, for the player whose story it is.</summary>
    private Release1StoryRuntimeCommandResult? CheckStoryCommandGate(Release1StoryCommand command)
    {
        var active = CheckActiveGate();
        if (active is not null) return active;
        // The null check comes after the phase checks, so an inactive story reports its phase
        // reason even for a null command.
        if (command is null) return Reject(Release1StoryRuntimeRejectReason.InvalidTransition, "Story command was null.");
        // _activeContext is set together with _state in Activate, so it is present once the active
        // gate passed. Player ids compare ordinally, so ids differing only in case count as
        // different players.
        if (command.SessionEpoch != _activeContext!.SessionEpoch
            || command.LoadEpoch != _activeContext.LoadEpoch
            || !string.Equals(command.PlayerId, _activeContext.PlayerId, StringComparison.Ordinal))
        {
            return Reject(Release1StoryRuntimeRejectReason.StaleEpoch, "Story command belonged to another load or player.");
        }

        // Matching the command's own epochs is not enough: the host is read again, so a host that
        // has moved to another load is caught too.
        return CheckCurrentAuthority();
    }

    /// <summary>The host must still be the authoritative host of the load the story was read in.</summary>
    private Release1StoryRuntimeCommandResult? CheckCurrentAuthority()
    {
        Release1StoryHostContextReadStatus status;
        Release1StoryHostContextSnapshot snapshot;
        try
        {
            // The host is read on every command rather than relying on _activeContext; a throwing
            // read becomes ContextFaulted instead of propagating to the caller.
            status = _context.TryRead(out snapshot);
        }
        catch (Exception exception)
        {
            return Reject(Release1StoryRuntimeRejectReason.ContextFaulted, exception.Message);
        }

        // Any status other than Ready goes through MapContext, so Pending reads as ContextPending
        // and an unlisted status as ContextFaulted.
        if (status != Release1StoryHostContextReadStatus.Ready) return Reject(MapContext(status), $"Host context was {status}.");
        // Ready is not enough either: the host's current session epoch, load epoch and player must
        // still equal those the story was activated with.
        if (snapshot is null
            || _activeContext is null
            || snapshot.SessionEpoch != _activeContext.SessionEpoch
            || snapshot.LoadEpoch != _activeContext.LoadEpoch
            || !string.Equals(snapshot.PlayerId, _activeContext.PlayerId, StringComparison.Ordinal))
        {
            return Reject(Release1StoryRuntimeRejectReason.StaleEpoch, "Host context moved on since the story was loaded.");
        }

        return null;
    }

    private Release1StoryRuntimeCommandResult Reject(Release1StoryRuntimeRejectReason reason, string message) =>
        new(Release1StoryCommandStatus.Rejected, reason, _state, message);

    private SaveLifecycleLoadAttempt<Release1StoryEnvelope> LoadForLifecycle()
    {
        var load = _repository!.Load();
        if (!load.Succeeded)
        {
            // The refused file's text is kept so a save while quarantined writes it back as it was.
            _quarantinedRawContents = load.RawContents;
            return SaveLifecycleLoadAttempt<Release1StoryEnvelope>.Failed($"{load.FailureReason}: {load.Message}");
        }

        // The first two arguments say whether a stored state exists and whose player id it
        // carries. A file without a state still counts as loaded, and Activate then starts a fresh
        // story.
        return SaveLifecycleLoadAttempt<Release1StoryEnvelope>.Loaded(
            load.Envelope?.State is not null,
            load.Envelope?.State?.PlayerId,
            load.Envelope);
    }

    /// <summary>
    /// Restarts what the loaded story left open: an accepted mission is activated, a deferred one
    /// is offered again. The first refusal is reported; the others still run.
    /// </summary>
    private Release1StoryRuntimeLifecycleResult ReconcileMissionsOnLoad()
    {
        // The array's order decides which refusal is reported: FirstOrDefault below picks the
        // earliest mission in this list, and the pattern passes over null results.
        Release1StoryRuntimeCommandResult?[] results =
        [
            _missions.ReconcileOnLoad(Release1MissionDescriptors.SmallCourtesy),
            _missions.ReconcileOnLoad(Release1MissionDescriptors.WrongAddress),
            _missions.ReconcileOnLoad(Release1MissionDescriptors.RoomWithNoName),
            _missions.ReconcileOnLoad(Release1MissionDescriptors.ShortNotice),
            _missions.ReconcileOnLoad(Release1MissionDescriptors.KeepTheLightsOff),
            _missions.ReconcileOnLoad(Release1MissionDescriptors.TheEnvelope)
        ];
        var refused = results.FirstOrDefault(result => result is { Status: Release1StoryCommandStatus.Rejected });
        // Returns null when no mission was refused; otherwise the result carries the refusal's
        // reason with its message appended.
        return refused is null ? null! : Lifecycle(refused.RejectReason, "Story loaded, but a mission could not be restarted: " + refused.Message);
    }

    private void ClearForLoad()
    {
        // Every load-scoped field returns to its constructor value, with both revisions at -1, so
        // nothing from the previous save survives into the next load, quarantined text included.
        _state = null;
        _saveSnapshot = null;
        _activeContext = null;
        _repository = null;
        _quarantinedRawContents = null;
        _lastPersistedRevision = -1;
        _lastAppliedRevision = -1;
        _phase = Release1StoryRuntimePhase.AwaitingLoad;
    }

    private SaveLifecycleSaveAttempt SaveUpdate()
    {
        // Writes the snapshot from save start, not _state, and only _lastPersistedRevision moves.
        // Example: snapshot revision 4 with state revision 6 leaves persisted at 4 and applied at
        // 6.
        var update = _repository!.Update(_saveSnapshot!);
        if (!update.Succeeded) return SaveLifecycleSaveAttempt.Failed($"{update.FailureReason}: {update.Message}");
        _lastPersistedRevision = _saveSnapshot!.Revision;
        return SaveLifecycleSaveAttempt.Ok();
    }

    private Release1StoryRuntimeLifecycleResult PreserveQuarantined()
    {
        // Both preconditions end in a Quarantined result without writing anything: no kept text,
        // or a repository lacking the preserving interface.
        if (_quarantinedRawContents is null)
            return Lifecycle(Release1StoryRuntimeRejectReason.Quarantined, "Quarantined story has no sidecar bytes to preserve.");
        if (_repository is not IRelease1StoryRawContentPreservingRepository preserving)
            return Lifecycle(Release1StoryRuntimeRejectReason.Quarantined, "Quarantined story repository cannot preserve raw bytes.");
        Release1StoryStoreUpdateResult preserved;
        try
        {
            preserved = preserving.PreserveRawContents(_quarantinedRawContents);
        }
        catch (Exception exception)
        {
            return Lifecycle(Release1StoryRuntimeRejectReason.RepositoryFaulted, exception.Message);
        }

        // Even a successful preservation reports Quarantined, since the story itself is not
        // restored; a failed one reports SidecarSaveFailed.
        return preserved.Succeeded
            ? Lifecycle(Release1StoryRuntimeRejectReason.Quarantined, "Quarantined story sidecar bytes were preserved.")
            : Lifecycle(Release1StoryRuntimeRejectReason.SidecarSaveFailed, preserved.Message);
    }

    /// <summary>
    /// Repeated calls report None with their own message, so a caller can tell a repeat from a
    /// fresh success; an outcome not listed here throws.
    /// </summary>
    private Release1StoryRuntimeLifecycleResult BuildLifecycleResult(SaveLifecycleOutcome outcome, string? message) => outcome switch
    {
        SaveLifecycleOutcome.Disposed => Lifecycle(Release1StoryRuntimeRejectReason.Disposed, "Story runtime was disposed."),
        SaveLifecycleOutcome.PreLoadRepeat => Lifecycle(Release1StoryRuntimeRejectReason.None, "PreLoad was already handled."),
        SaveLifecycleOutcome.LoadRepeat => Lifecycle(Release1StoryRuntimeRejectReason.None, "LoadComplete was already handled."),
        SaveLifecycleOutcome.SaveStartRepeat => Lifecycle(Release1StoryRuntimeRejectReason.None, "SaveStart was already handled."),
        SaveLifecycleOutcome.SaveCompleteNoop => Lifecycle(Release1StoryRuntimeRejectReason.None, "SaveComplete was a lifecycle no-op."),
        SaveLifecycleOutcome.ContextPending => Lifecycle(Release1StoryRuntimeRejectReason.ContextPending, "Host context is pending."),
        SaveLifecycleOutcome.NotAuthoritative => Lifecycle(Release1StoryRuntimeRejectReason.NotAuthoritative, "Host authority is still settling during load."),
        SaveLifecycleOutcome.RepositoryUnbound => Lifecycle(Release1StoryRuntimeRejectReason.RepositoryUnbound, "Story repository was not bound to a validated save folder."),
        SaveLifecycleOutcome.PathMismatch => Lifecycle(Release1StoryRuntimeRejectReason.RepositoryPathMismatch, "Story repository save folder did not match the host context."),
        SaveLifecycleOutcome.IdentityMismatch => Lifecycle(Release1StoryRuntimeRejectReason.IdentityMismatch, "Story sidecar belongs to another player."),
        SaveLifecycleOutcome.SaveInactive => Lifecycle(Release1StoryRuntimeRejectReason.Inactive, "Only an active story can save."),
        SaveLifecycleOutcome.PreLoadOk => Lifecycle(Release1StoryRuntimeRejectReason.None, "Story was cleared for load."),
        SaveLifecycleOutcome.LoadOk => Lifecycle(Release1StoryRuntimeRejectReason.None, "Story runtime is active."),
        SaveLifecycleOutcome.SaveStartOk => Lifecycle(Release1StoryRuntimeRejectReason.None, "Story save snapshot captured."),
        SaveLifecycleOutcome.SaveCompleteOk => Lifecycle(Release1StoryRuntimeRejectReason.None, "Story save snapshot persisted."),
        SaveLifecycleOutcome.ContextFaulted => Lifecycle(Release1StoryRuntimeRejectReason.ContextFaulted, message ?? string.Empty),
        SaveLifecycleOutcome.FactoryFaulted or SaveLifecycleOutcome.LoadFaulted or SaveLifecycleOutcome.SaveFaulted =>
            Lifecycle(Release1StoryRuntimeRejectReason.RepositoryFaulted, message ?? string.Empty),
        SaveLifecycleOutcome.LoadFailed => Lifecycle(Release1StoryRuntimeRejectReason.SidecarLoadFailed, message ?? string.Empty),
        SaveLifecycleOutcome.SaveFailed => Lifecycle(Release1StoryRuntimeRejectReason.SidecarSaveFailed, message ?? string.Empty),
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "Unknown save lifecycle outcome.")
    };

    /// <summary>
    /// Each result carries _phase as it stands when built, so a result built after a hook changed
    /// the phase reports the new one.
    /// </summary>
    private Release1StoryRuntimeLifecycleResult Lifecycle(Release1StoryRuntimeRejectReason reason, string message) =>
        new(_phase, reason, message);

    /// <summary>Any status not listed, including one added later, reads as a faulted context.</summary>
    private static Release1StoryRuntimeRejectReason MapContext(Release1StoryHostContextReadStatus status) => status switch
    {
        Release1StoryHostContextReadStatus.Pending => Release1StoryRuntimeRejectReason.ContextPending,
        Release1StoryHostContextReadStatus.NotAuthoritative => Release1StoryRuntimeRejectReason.NotAuthoritative,
        Release1StoryHostContextReadStatus.UnsupportedMultiplayer => Release1StoryRuntimeRejectReason.UnsupportedMultiplayer,
        Release1StoryHostContextReadStatus.AmbiguousIdentity => Release1StoryRuntimeRejectReason.AmbiguousIdentity,
        _ => Release1StoryRuntimeRejectReason.ContextFaulted
    };

    private static bool SameSaveFolder(string bound, string active)
    {
        try
        {
            // GetFullPath resolves relative segments before the case-insensitive compare, so a
            // relative folder and its full path match. If either path makes GetFullPath throw, the
            // raw strings are compared the same way.
            return string.Equals(Path.GetFullPath(bound), Path.GetFullPath(active), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(bound, active, StringComparison.OrdinalIgnoreCase);
        }
    }
}
