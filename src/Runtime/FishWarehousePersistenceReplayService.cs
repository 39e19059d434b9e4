/*
 * Runs the warehouse replay as a state machine on the lifecycle's phase. Every outside step comes
 * in as a delegate or through the operations object, so the order of steps is kept here.
 * PrepareForLoad resets the lifecycle, the delivery restore state and the runtime before a load.
 * HandleLoadComplete then configures the operations when there is something to recover and its
 * capture is complete. Update is called repeatedly and moves at most one phase per call; each
 * successful move is saved as a checkpoint, and a failed operation fails the lifecycle and writes
 * a Failed checkpoint.
 */
using System;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Drives a captured warehouse back into the world after a load, one phase per frame: runtime
/// ready, objects, navigation, employees, deliveries, complete. Each phase reached is written as
/// the sidecar checkpoint; a failed step ends the replay and leaves the native record protected.
/// </summary>
public sealed class FishWarehousePersistenceReplayService
{
    private readonly FishWarehouseReplayLifecycle _lifecycle;
    private readonly Func<string?> _activeSaveFolder;
    private readonly Func<bool> _recoverAtLoad;
    private readonly Action _persistenceLoadComplete;
    private readonly Func<FishWarehouseSaveState?> _currentState;
    private readonly IFishWarehousePersistenceReplayOperations _operations;
    private readonly Func<FishWarehouseReplayPhase, bool> _persistCheckpoint;
    private readonly Action _resetLifecycle;
    private readonly Action _resetDeliveryRestoreState;
    private readonly Action _prepareRuntimeForLoad;
    private readonly Action<string> _log;

    public FishWarehousePersistenceReplayService(
        FishWarehouseReplayLifecycle lifecycle,
        Func<string?> activeSaveFolder,
        Func<bool> recoverAtLoad,
        Action persistenceLoadComplete,
        Func<FishWarehouseSaveState?> currentState,
        IFishWarehousePersistenceReplayOperations operations,
        Func<FishWarehouseReplayPhase, bool> persistCheckpoint,
        Action resetLifecycle,
        Action resetDeliveryRestoreState,
        Action prepareRuntimeForLoad,
        Action<string> log)
    {
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
        _activeSaveFolder = activeSaveFolder ?? throw new ArgumentNullException(nameof(activeSaveFolder));
        _recoverAtLoad = recoverAtLoad ?? throw new ArgumentNullException(nameof(recoverAtLoad));
        _persistenceLoadComplete = persistenceLoadComplete ?? throw new ArgumentNullException(nameof(persistenceLoadComplete));
        _currentState = currentState ?? throw new ArgumentNullException(nameof(currentState));
        _operations = operations ?? throw new ArgumentNullException(nameof(operations));
        _persistCheckpoint = persistCheckpoint ?? throw new ArgumentNullException(nameof(persistCheckpoint));
        _resetLifecycle = resetLifecycle ?? throw new ArgumentNullException(nameof(resetLifecycle));
        _resetDeliveryRestoreState = resetDeliveryRestoreState ?? throw new ArgumentNullException(nameof(resetDeliveryRestoreState));
        _prepareRuntimeForLoad = prepareRuntimeForLoad ?? throw new ArgumentNullException(nameof(prepareRuntimeForLoad));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// True while a captured warehouse is not yet back (or its replay failed), so nothing may treat
    /// the live warehouse as restored.
    /// </summary>
    public bool RequiresSnapshotProtection =>
        _lifecycle.IsActive || _lifecycle.Phase == FishWarehouseReplayPhase.Failed;

    /// <summary>
    /// The warehouse's save and load work belongs to the authoritative host only.
    /// </summary>
    public static void RunIfAuthoritativeHost(bool isHost, Action action)
    {
        if (isHost)
        {
            action();
        }
    }

    public void PrepareForLoad()
    {
        // The lifecycle is reset first, then the delivery restore state, then the runtime.
        _resetLifecycle();
        _resetDeliveryRestoreState();
        _prepareRuntimeForLoad();
    }

    /// <summary>
    /// Reads the sidecar, then starts the replay when a capture (or its recovery) is held and all
    /// of its capture steps succeeded.
    /// </summary>
    public void HandleLoadComplete()
    {
        // Always runs first, so the load is completed even when no replay starts.
        _persistenceLoadComplete();
        if (!_recoverAtLoad() || _currentState() is null)
        {
            return;
        }

        // If the lifecycle will not recover from the current checkpoint, it is failed at once.
        // This keeps RequiresSnapshotProtection true until the lifecycle is reset.
        if (!_lifecycle.CanRecoverFrom(_lifecycle.Phase))
        {
            _lifecycle.Fail();
            _log("Fish Warehouse replay did not start: the capture behind the checkpoint is incomplete.");
            return;
        }

        // Object replay is always requested on recovery, and ownership is forced before Update
        // first finds the runtime ready.
        _operations.ConfigureReplay(objectReplayRequired: true, employeeAgentTypeId: null);
        _operations.RequestOwnedRestore();
        _log($"Fish Warehouse replay started for {_activeSaveFolder()}.");
    }

    public void Update()
    {
        // Phases with a when clause wait without logging until their condition holds. A Pending
        // result from an operation also leaves the phase unchanged, so the same step is retried on
        // the next call.
        switch (_lifecycle.Phase)
        {
            case FishWarehouseReplayPhase.Captured when _operations.IsRuntimeReady:
                Advance(FishWarehouseReplayPhase.RuntimeReady);
                break;
            case FishWarehouseReplayPhase.RuntimeReady:
                var objects = _operations.ReplayObjects();
                // Objects count as replayed only when the rebuild succeeded and every captured
                // object is then found in the property.
                if (objects.State == FishWarehouseReplayOperationState.Succeeded)
                {
                    objects = _operations.MarkObjectsReplayed();
                }

                Follow(objects, FishWarehouseReplayPhase.ObjectsReplayed);
                break;
            case FishWarehouseReplayPhase.ObjectsReplayed when _operations.IsNavigationReady:
                Advance(FishWarehouseReplayPhase.NavigationReady);
                break;
            case FishWarehouseReplayPhase.NavigationReady:
                Follow(_operations.ReplayEmployees(), FishWarehouseReplayPhase.EmployeesReplayed);
                break;
            case FishWarehouseReplayPhase.EmployeesReplayed:
                // If deliveries are not released, the phase stays at EmployeesReplayed with no
                // failure, so the release is retried on each call.
                if (_operations.ReleaseDeliveries().Succeeded)
                {
                    Advance(FishWarehouseReplayPhase.DeliveriesReleased);
                }

                break;
            case FishWarehouseReplayPhase.DeliveriesReleased:
                Advance(FishWarehouseReplayPhase.Complete);
                _log("Fish Warehouse replay complete.");
                break;
        }
    }

    /// <summary>
    /// A Pending result matches neither branch and leaves the phase for the next call to retry.
    /// </summary>
    private void Follow(FishWarehouseReplayOperationResult result, FishWarehouseReplayPhase next)
    {
        if (result.State == FishWarehouseReplayOperationState.Succeeded)
        {
            Advance(next);
        }
        else if (result.State == FishWarehouseReplayOperationState.Failed)
        {
            _lifecycle.Fail();
            // The failure is saved as the checkpoint, in the same way as a successful phase.
            _persistCheckpoint(FishWarehouseReplayPhase.Failed);
            _log($"Fish Warehouse replay failed before {next}: {result.FailureReason}");
        }
    }

    private void Advance(FishWarehouseReplayPhase next)
    {
        // The checkpoint is written only when the lifecycle accepts the move, so a refused
        // transition leaves the stored checkpoint unchanged.
        if (_lifecycle.TryAdvance(next))
        {
            _persistCheckpoint(next);
        }
    }
}
