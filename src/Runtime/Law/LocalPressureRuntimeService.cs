/*
 * Tracks heat per player id in memory for the save the host reports, driven by PumpReadiness each
 * frame. A change of save folder or load count rebinds: states are reloaded from a repository made
 * for that folder, LoadEpoch goes up and the sink is reset. A failed load faults the service
 * instead of starting from empty heat. Every change goes through Commit, which stores the state,
 * marks the player dirty and publishes tier changes; dirty players are written only when the
 * host's save count changes. Writes are accepted only while Active, and the evidence and wipe
 * paths also require the caller's session and load epochs to match.
 */
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Keeps each player's heat for the loaded save. It binds to a save when the host reports a new
/// load, writes changed players to the sidecar when the host reports a save, decays heat with the
/// game clock and publishes every tier change to the sink. Evidence is only accepted for the
/// current session and load epoch, so an event from before a reload can never count.
/// </summary>
public sealed class LocalPressureRuntimeService : ILocalPressureCustodyEvidenceWriter, ILocalPressureRuntimeCensusSource
{
    /// <summary>
    /// May be null. In that case PumpReadiness does nothing and no sole player can be read, so the
    /// service never becomes Active.
    /// </summary>
    private readonly ILocalPressureRuntimeHostAdapter? _host;
    private readonly Func<string?, ILocalPressureStateRepository?> _repositoryFactory;
    private readonly ILocalPressureTierTransitionSink? _sink;
    private readonly Action<string> _warn;
    private readonly Action<string> _receipt;
    /// <summary>
    /// Heat per player id, cleared on every bind and unbind.
    /// </summary>
    private readonly Dictionary<string, LocalPressureState> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Players changed since their last successful write. A failed write keeps the id here so it is
    /// retried on the next save.
    /// </summary>
    private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);
    private ILocalPressureStateRepository? _repository;
    private string? _boundFolder;
    /// <summary>
    /// Reset to -1, together with the folder, on unbind, so the next reported save binds afresh.
    /// </summary>
    private long _boundLoadCount = -1;
    private long _boundSaveCount;
    /// <summary>
    /// The latest pursuit flag and game minutes from the host. _now stays null until the host
    /// reports minutes; until then decay is skipped and timestamps are kept or left null.
    /// </summary>
    private bool _pursued;
    private double? _now;

    public LocalPressureRuntimeService(
        ILocalPressureRuntimeHostAdapter? host,
        Func<string?, ILocalPressureStateRepository?> repositoryFactory,
        ILocalPressureTierTransitionSink? sink,
        Action<string> warn,
        Action<string> receipt)
    {
        _host = host;
        _repositoryFactory = repositoryFactory ?? throw new ArgumentNullException(nameof(repositoryFactory));
        _sink = sink;
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
        _receipt = receipt ?? (_ => { });
    }

    /// <summary>
    /// A new value for each service instance, so evidence stamped by another instance is refused as
    /// stale.
    /// </summary>
    public Guid SessionEpoch { get; } = Guid.NewGuid();

    /// <summary>
    /// Starts at 0 and goes up on each bind, so evidence stamped before a reload carries an older
    /// value.
    /// </summary>
    public long LoadEpoch { get; private set; }

    public LocalPressureRuntimePhase Phase { get; private set; }

    /// <summary>Runs every frame: binds a newly loaded save, flushes on save, then decays.</summary>
    public void PumpReadiness()
    {
        // A failed lifecycle read skips the whole frame, including the flush and decay.
        if (_host is null || _host.TryReadLifecycle(out var life) != LocalPressureReadStatus.Succeeded)
            return;
        if (string.IsNullOrWhiteSpace(life.SaveFolder))
        {
            // Leaving the save unbinds it; heat not flushed by a save is dropped with the session.
            if (Phase != LocalPressureRuntimePhase.Inactive)
                Unbind();
            return;
        }

        // The same folder with a new load count still rebinds, which discards unsaved heat from
        // before the reload.
        if (life.LoadCount != _boundLoadCount || !string.Equals(life.SaveFolder, _boundFolder, StringComparison.Ordinal))
            Bind(life);
        // A faulted bind stops here until the next rebind, so nothing is flushed over an
        // unreadable file.
        if (Phase != LocalPressureRuntimePhase.Active)
            return;
        // Compares against the save count seen last. For example, if bound at 4 and the host
        // reports 5, the service flushes once and remembers 5.
        if (life.SaveCount != _boundSaveCount)
        {
            _boundSaveCount = life.SaveCount;
            Flush();
        }

        _pursued = life.LocalPlayerPursued;
        _now = life.GameMinutes;
        if (_now is double now)
        {
            // ToList copies the keys because Commit writes back into _states during the loop.
            // Commit skips unchanged states, so a decay that changes nothing neither marks the
            // player dirty nor publishes.
            foreach (string playerId in _states.Keys.ToList())
                Commit(LocalPressureRules.Decay(_states[playerId], now, _pursued, out _));
        }
    }

    public bool TryGetState(string playerId, out LocalPressureState state)
    {
        state = null!;
        return Phase == LocalPressureRuntimePhase.Active && playerId is not null && _states.TryGetValue(playerId, out state!);
    }

    /// <summary>Adds one piece of evidence for a player; a repeated correlation or another epoch is refused.</summary>
    public LocalPressureEvidenceWriteResult TryApplyEvidence(
        string playerId, LocalPressureReasonCode reason, string correlationId, Guid sessionEpoch, long loadEpoch)
    {
        // When the service is inactive or the player id is blank, an empty state is built only to
        // go into the refusal result; it is never committed.
        LocalPressureState current = Phase == LocalPressureRuntimePhase.Active && !string.IsNullOrWhiteSpace(playerId)
            ? StateFor(playerId)
            : LocalPressureState.Empty(playerId ?? string.Empty);
        // The checks run in this order and the first match is reported. For example, an inactive
        // service reports NotActive even when the epoch is also stale or the player is blank.
        LocalPressureEvidenceWriteRejectReason reject =
            Phase != LocalPressureRuntimePhase.Active ? LocalPressureEvidenceWriteRejectReason.NotActive
            : sessionEpoch != SessionEpoch || loadEpoch != LoadEpoch ? LocalPressureEvidenceWriteRejectReason.StaleEpoch
            : string.IsNullOrWhiteSpace(playerId) ? LocalPressureEvidenceWriteRejectReason.MissingPlayer
            : string.IsNullOrWhiteSpace(correlationId) ? LocalPressureEvidenceWriteRejectReason.MissingCorrelation
            : current.CommittedCorrelations.Contains(correlationId) ? LocalPressureEvidenceWriteRejectReason.DuplicateCorrelation
            : LocalPressureEvidenceWriteRejectReason.None;
        if (reject != LocalPressureEvidenceWriteRejectReason.None)
            return new LocalPressureEvidenceWriteResult(false, reject, current, $"Heat evidence {reason} refused: {reject}.");

        // AddEvidence receives _now, which is null when the host has not reported game time.
        LocalPressureState next = Commit(LocalPressureRules.AddEvidence(current, reason, correlationId, _now));
        _receipt($"Heat {reason} for {playerId}: {current.Heat} -> {next.Heat} ({next.Tier}).");
        return new LocalPressureEvidenceWriteResult(true, LocalPressureEvidenceWriteRejectReason.None, next, $"Heat rose to {next.Heat}.");
    }

    public bool TryGetActiveEvidenceSnapshot(out LocalPressureActiveEvidenceSnapshot snapshot)
    {
        snapshot = default;
        if (Phase != LocalPressureRuntimePhase.Active || !TryReadSolePlayer(out LocalPressurePlayerSample player))
            return false;
        // Writers pass these epochs back to TryApplyEvidence. If the snapshot was taken before a
        // rebind, its epochs are refused as stale afterwards.
        snapshot = new LocalPressureActiveEvidenceSnapshot(SessionEpoch, LoadEpoch, player.PlayerId, player.SourcePlayer);
        return true;
    }

    public LocalPressureEvidenceWriteResult TryApplyCustodyEvidence(CustodyEntryEvidence evidence, Guid sessionEpoch, long loadEpoch)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // A custody entry is always recorded as Arrest evidence under the custody correlation id,
        // so the same entry counts only once.
        return TryApplyEvidence(evidence.PlayerId, LocalPressureReasonCode.Arrest, evidence.CorrelationId, sessionEpoch, loadEpoch);
    }

    /// <summary>Clears a player's heat (the Chief wiping the record); only in the current epochs.</summary>
    public bool TryApplyRecordWipe(string playerId, Guid sessionEpoch, long loadEpoch)
    {
        if (Phase != LocalPressureRuntimePhase.Active || sessionEpoch != SessionEpoch || loadEpoch != LoadEpoch ||
            string.IsNullOrWhiteSpace(playerId))
            return false;
        LocalPressureState current = StateFor(playerId);
        // Heat goes to zero and decay restarts from now. Committed correlations are kept, so
        // evidence already counted still cannot be applied again.
        Commit(current with { Heat = 0, LastEvidenceAtMinutes = null, DecayAnchorMinutes = _now, Revision = current.Revision + 1 });
        _receipt($"Heat record wiped for {playerId}.");
        return true;
    }

    /// <summary>
    /// A raid lifts the sole player to at least Critical, once per raid id: the same id again
    /// changes nothing and still reports true.
    /// </summary>
    public bool TryApplyRaidCooling(string raidId)
    {
        // Unlike evidence, a raid takes no epochs. It needs only an active service, a non-blank
        // raid id and exactly one supported player.
        if (Phase != LocalPressureRuntimePhase.Active || string.IsNullOrWhiteSpace(raidId) ||
            !TryReadSolePlayer(out LocalPressurePlayerSample player))
            return false;
        LocalPressureState current = StateFor(player.PlayerId);
        // Only the last applied raid id is remembered. A matching id returns true without
        // committing anything.
        if (current.LastAppliedRaidCoolingId == raidId)
            return true;
        Commit(current with
        {
            Heat = Math.Max(current.Heat, LocalPressureRules.CriticalAt),
            LastEvidenceAtMinutes = _now ?? current.LastEvidenceAtMinutes,
            DecayAnchorMinutes = _now ?? current.DecayAnchorMinutes,
            LastAppliedRaidCoolingId = raidId,
            Revision = current.Revision + 1,
        });
        _receipt($"Heat raid {raidId} applied for {player.PlayerId}.");
        return true;
    }

    public bool TryReadSnapshot(out LocalPressureRuntimeCensusSnapshot snapshot)
    {
        // The snapshot is filled even when the service is not Active, so callers can still read
        // the phase. Only the return value says whether the states are live.
        snapshot = new LocalPressureRuntimeCensusSnapshot(Phase, SessionEpoch, LoadEpoch, _states.Values.ToList());
        return Phase == LocalPressureRuntimePhase.Active;
    }

    public IReadOnlyList<string> QaStatus()
    {
        var lines = new List<string> { $"heat runtime: {Phase}, load epoch {LoadEpoch}, {_states.Count} player(s), {_dirty.Count} unsaved." };
        foreach (LocalPressureState state in _states.Values)
        {
            // Without game time, the pause reason is reported as NoElapsedTime. The decayed state
            // is discarded; only the pause reason is used here.
            LocalPressureDecayPauseReason pause = LocalPressureDecayPauseReason.NoElapsedTime;
            if (_now is double now)
                LocalPressureRules.Decay(state, now, _pursued, out pause);
            lines.Add($"heat {state.PlayerId}: {state.Heat} ({state.Tier}); decay pause {pause}; last raid {state.LastAppliedRaidCoolingId ?? "none"}.");
        }

        return lines;
    }

    /// <summary>Sets the sole player's heat to the floor of <paramref name="tier"/>, publishing the change like evidence would.</summary>
    public Chapter3QaResult QaSetTier(LocalPressureTier tier)
    {
        if (Phase != LocalPressureRuntimePhase.Active)
            return new Chapter3QaResult(false, $"heat refused: runtime {Phase}.");
        if (!TryReadSolePlayer(out LocalPressurePlayerSample player))
            return new Chapter3QaResult(false, "heat refused: no single supported player.");
        LocalPressureState current = StateFor(player.PlayerId);
        LocalPressureState next = Commit(current with
        {
            Heat = LocalPressureRules.FloorOf(tier),
            LastEvidenceAtMinutes = _now ?? current.LastEvidenceAtMinutes,
            DecayAnchorMinutes = _now ?? current.DecayAnchorMinutes,
            Revision = current.Revision + 1,
        });
        return new Chapter3QaResult(true, $"heat set to {next.Heat} ({next.Tier}) for {player.PlayerId}.");
    }

    private void Bind(LocalPressureHostLifecycleSnapshot life)
    {
        // Clearing first means a faulted load leaves no state from the previous save.
        _states.Clear();
        _dirty.Clear();
        _boundFolder = life.SaveFolder;
        _boundLoadCount = life.LoadCount;
        _boundSaveCount = life.SaveCount;
        // The epoch goes up before the load, so even a faulted bind invalidates earlier epochs.
        LoadEpoch++;
        _sink?.ResetForEpoch(SessionEpoch, LoadEpoch);
        try
        {
            _repository = _repositoryFactory(life.SaveFolder);
            LocalPressureStoreLoadResult? load = _repository?.Load();
            if (load is null || !load.Succeeded)
            {
                // Heat that cannot be read is not started from zero: that would overwrite the file on the next save.
                Phase = LocalPressureRuntimePhase.Faulted;
                _warn($"Heat runtime faulted: {load?.Message ?? "no heat repository for this save"}.");
                return;
            }

            // A later entry with the same player id overwrites an earlier one.
            foreach (LocalPressureState state in load.Players)
                _states[state.PlayerId] = state;
            Phase = LocalPressureRuntimePhase.Active;
            _receipt($"Heat runtime bound ({load.Status}, {_states.Count} player(s)), load epoch {LoadEpoch}.");
        }
        catch (Exception error)
        {
            Phase = LocalPressureRuntimePhase.Faulted;
            // Only the exception's type name is logged.
            _warn($"Heat runtime faulted: {error.GetType().Name}.");
        }
    }

    private void Unbind()
    {
        _states.Clear();
        _dirty.Clear();
        _repository = null;
        _boundFolder = null;
        // LoadEpoch and _boundSaveCount are left as they are; the next Bind sets the save count
        // and raises the epoch.
        _boundLoadCount = -1;
        Phase = LocalPressureRuntimePhase.Inactive;
    }

    private void Flush()
    {
        foreach (string playerId in _dirty.ToList())
        {
            // Indexing is expected to find a state, because Commit adds the state and the dirty id
            // together and both collections are cleared together.
            LocalPressureStoreUpdateResult? result = _repository?.Update(new LocalPressurePlayerRecord(_states[playerId]));
            if (result is { Succeeded: true })
                _dirty.Remove(playerId);
            else
                _warn($"Heat save for {playerId} failed: {result?.Message ?? "no repository"}.");
        }
    }

    private LocalPressureState StateFor(string playerId) =>
        _states.TryGetValue(playerId, out var state) ? state : LocalPressureState.Empty(playerId);

    /// <summary>Stores a changed state, marks it for the next save and publishes a tier change.</summary>
    private LocalPressureState Commit(LocalPressureState next)
    {
        LocalPressureState previous = StateFor(next.PlayerId);
        // Equal states are skipped only when the player is already stored. A first-time player is
        // stored even if it equals the empty state, so it is written on the next save.
        if (_states.ContainsKey(next.PlayerId) && previous.Equals(next))
            return next;
        _states[next.PlayerId] = next;
        _dirty.Add(next.PlayerId);
        // For a player not yet stored, previous is the empty state, so any change that moves the
        // tier away from the empty state's tier is published.
        if (previous.Tier != next.Tier)
            _sink?.Publish(new LocalPressureTierTransitionNotification(next.PlayerId, previous.Tier, next.Tier, SessionEpoch, LoadEpoch));
        return next;
    }

    private bool TryReadSolePlayer(out LocalPressurePlayerSample player)
    {
        player = default;
        // Requires exactly one supported player with a non-blank id. With zero or several players,
        // the raid, snapshot and QA paths return false.
        if (_host is null || _host.TryReadSupportedPlayers(out var players) != LocalPressureReadStatus.Succeeded || players.Count != 1)
            return false;
        player = players[0];
        return !string.IsNullOrWhiteSpace(player.PlayerId);
    }
}

/// <summary>Holds the heat service that LawModule hands to the root.</summary>
public sealed class LocalPressureRuntimeComposition
{
    public LocalPressureRuntimeComposition(LocalPressureRuntimeService service)
    {
        Service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public LocalPressureRuntimeService Service { get; }
}
