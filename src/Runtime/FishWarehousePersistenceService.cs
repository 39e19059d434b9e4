using System;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Writes the warehouse sidecar on save and reads it on load. While a captured native property
/// has not been replayed, a save keeps the loaded ownership instead of the runtime's (which may
/// not have rebuilt the property yet), so the warehouse is never lost by saving mid-replay.
/// </summary>
public sealed class FishWarehousePersistenceService
{
    private readonly IFishWarehouseSaveStore _store;
    private readonly Func<string?> _activeSaveFolder;
    private readonly Func<FishWarehouseSaveState> _captureState;
    private readonly Action<FishWarehouseSaveState?> _applyLoaded;
    private readonly Action<string> _log;
    private readonly FishWarehousePropertySnapshotStore _snapshots;
    private readonly FishWarehouseReplayLifecycle _lifecycle;

    public FishWarehousePersistenceService(
        IFishWarehouseSaveStore store,
        Func<string?> activeSaveFolder,
        Func<FishWarehouseSaveState> captureState,
        Action<FishWarehouseSaveState?> applyLoaded,
        Action<string> log,
        FishWarehousePropertySnapshotStore snapshots,
        FishWarehouseReplayLifecycle lifecycle)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _activeSaveFolder = activeSaveFolder ?? throw new ArgumentNullException(nameof(activeSaveFolder));
        _captureState = captureState ?? throw new ArgumentNullException(nameof(captureState));
        _applyLoaded = applyLoaded ?? throw new ArgumentNullException(nameof(applyLoaded));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
        DiagnosticLog = log;
    }

    public Action<string> DiagnosticLog { private get; set; }

    /// <summary>
    /// The state read at load or written at the last save; null until a load has completed.
    /// </summary>
    public FishWarehouseSaveState? CurrentState { get; private set; }

    internal string? ActiveSaveFolder => _activeSaveFolder();

    public bool RequiresSnapshotProtection =>
        _snapshots.HasSnapshot && _lifecycle.Phase != FishWarehouseReplayPhase.Complete;

    public void HandleSaveComplete()
    {
        var folder = _activeSaveFolder();
        if (folder is null)
        {
            _log("Fish Warehouse sidecar was not written: no active save folder.");
            return;
        }

        var state = RequiresSnapshotProtection && CurrentState is not null
            ? CurrentState with { ReplayCheckpoint = _lifecycle.Phase }
            : _captureState() with { ReplayCheckpoint = _lifecycle.Phase };
        if (!_store.TryWrite(folder, state, out var reason))
        {
            _log("Fish Warehouse sidecar was not written: " + reason);
            return;
        }

        CurrentState = state;
        DiagnosticLog($"Fish Warehouse sidecar written: owned={state.Owned} checkpoint={state.ReplayCheckpoint}.");
    }

    /// <summary>
    /// A sidecar that cannot be read leaves CurrentState null, so nothing that waits on the
    /// warehouse state (deliveries, raids) proceeds on a guess.
    /// </summary>
    public void HandleLoadComplete()
    {
        var folder = _activeSaveFolder();
        var reason = "no active save folder.";
        FishWarehouseSaveState? state = null;
        if (folder is null || !_store.TryRead(folder, out state, out reason))
        {
            _log("Fish Warehouse sidecar was not read: " + reason);
            CurrentState = null;
            return;
        }

        CurrentState = state;
        _applyLoaded(state);
        DiagnosticLog($"Fish Warehouse sidecar read: owned={state.Owned} checkpoint={state.ReplayCheckpoint}.");
    }

    /// <summary>
    /// Records how far the replay has come, so a save made during it knows where it stood. During
    /// the vanilla load (before the sidecar is applied) the stored state is the base.
    /// </summary>
    public bool TryPersistReplayCheckpoint(FishWarehouseReplayPhase phase)
    {
        var folder = _activeSaveFolder();
        var current = CurrentState;
        if (folder is null || (current is null && !_store.TryRead(folder, out current, out _)))
        {
            return false;
        }

        var state = current with { ReplayCheckpoint = phase };
        if (!_store.TryWrite(folder, state, out var reason))
        {
            _log($"Fish Warehouse replay checkpoint {phase} was not written: {reason}");
            return false;
        }

        if (CurrentState is not null)
        {
            CurrentState = state;
        }

        return true;
    }

    public void PrimeStateForLoad()
    {
        CurrentState = null;
        _snapshots.Clear();
        _lifecycle.Reset();
    }
}
