/*
 * Assembles the Fish Warehouse services: property host, runtime, persistence, capture and replay.
 * It publishes them on the composition root and hooks them into chapter 3 and the engine. Several
 * services reference each other in a cycle, so lambdas capture locals or root properties that are
 * filled in later in `Build`. The replay lifecycle and ownership checks therefore read their
 * collaborators at call time, not at construction. The engine's load-capture hook and write guard
 * are attached last, once capture exists.
 */
using System;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Composition;

/// <summary>
/// Bundles the five services that `Build` creates, so the caller receives them together alongside
/// the root assignments.
/// </summary>
internal sealed record WarehouseOutputs(
    IFishWarehousePropertyHost PropertyHost,
    FishWarehouseRuntimeService Runtime,
    FishWarehousePersistenceService Persistence,
    FishWarehousePropertyCaptureService Capture,
    FishWarehousePersistenceReplayService Replay);

internal static class WarehouseModule
{
    public static WarehouseOutputs Build(
        OcCompositionRoot root,
        IOcEngineAdapters engine,
        Chapter3RuntimeService chapter3,
        Action<string> log,
        Action<string> warn)
    {
        // Every service in this module logs through this prefixed wrapper. Direct warnings go
        // through `warn` instead.
        Action<string> serviceLog = message => log("[Organized Crime] " + message);
        engine.ApplyWarehouseCanvas();
        engine.ApplyWarehouseGrid();
        engine.ApplyWarehouseDock();
        IFishWarehousePropertyHost propertyHost = engine.CreatePropertyHost();
        root.PropertyHost = propertyHost;
        // `CanRestoreDeliveries` is read on each call, so restoring follows the host's current
        // state.
        engine.ApplyWarehouseDeliveryRestore(
            () => propertyHost.CanRestoreDeliveries,
            serviceLog);
        FishWarehouseRuntimeService warehouseRuntime = new(
            propertyHost,
            engine.IsFishWarehouseReady,
            propertyHost.TryPlaceEmployeeHome,
            serviceLog,
            propertyHost);
        engine.CompositionTrace?.Add("step:Warehouse.RuntimeService");
        root.WarehouseRuntime = warehouseRuntime;
        chapter3.WarehouseAcquisition = new Chapter3WarehouseAcquisition(
            warehouseRuntime,
            () => IsOwnershipSettledForStory(root.WarehouseCapture, root.WarehousePersistence));
        engine.CompositionTrace?.Add("step:Warehouse.Acquisition");
        FishWarehousePropertySnapshotStore warehouseSnapshotStore = new();
        engine.CompositionTrace?.Add("step:Warehouse.SnapshotStore");
        // Declared null first because the replay lifecycle must exist before capture does. Until
        // the assignment below, the lifecycle sees all-false recovery prerequisites.
        FishWarehousePropertyCaptureService? warehouseCapture = null;
        FishWarehouseReplayLifecycle warehouseReplayLifecycle = new(
            checkpoint =>
                warehouseCapture?.GetRecoveryPrerequisites(checkpoint)
                    ?? new FishWarehouseCaptureRecoveryPrerequisites(false, false, false, false));
        engine.CompositionTrace?.Add("step:Warehouse.ReplayLifecycle");
        FishWarehousePersistenceService warehousePersistence = new(
            new FishWarehouseSaveStore(),
            () => engine.ActiveSaveFolder(),
            () => root.WarehouseRuntime?.CaptureSaveState() ?? FishWarehouseSaveState.UnownedState(),
            root.ApplyLoadedWarehouseState,
            serviceLog,
            warehouseSnapshotStore,
            warehouseReplayLifecycle);
        warehousePersistence.DiagnosticLog = message => OrganizedCrimeLog.Diagnostic(message, serviceLog);
        engine.CompositionTrace?.Add("step:Warehouse.PersistenceService");
        root.WarehousePersistence = warehousePersistence;
        warehouseCapture = new FishWarehousePropertyCaptureService(
            warehouseSnapshotStore,
            new FishWarehouseNativePropertySnapshotInspector(),
            warehousePersistence,
            warehouseReplayLifecycle,
            serviceLog);
        engine.CompositionTrace?.Add("step:Warehouse.CaptureService");
        root.WarehouseCapture = warehouseCapture;
        chapter3.StaffReturnBannerSender = new FishWarehouseStaffReturnBannerSender(
            new FishWarehouseHudBannerTarget(),
            serviceLog);
        engine.CompositionTrace?.Add("step:Warehouse.BannerSender");
        propertyHost.EmployeeCapacitySource = new FishWarehouseEmployeeCapacitySource(
            () => root.Chapter3?.ReadWarehouseTierCapacity() ?? Chapter3WarehouseCapacityTiers.Tier1Capacity,
            () => warehouseCapture.CapturedEmployeeRecords.Count);
        engine.CompositionTrace?.Add("step:Warehouse.CapacitySource");
        chapter3.WarehouseCapacity = new Chapter3WarehouseCapacityApplier(propertyHost);
        engine.CompositionTrace?.Add("step:Warehouse.Capacity");
        FishWarehousePersistenceReplayOperations warehouseReplayOperations = new(
            propertyHost,
            warehouseRuntime,
            warehousePersistence,
            warehouseCapture,
            serviceLog);
        engine.CompositionTrace?.Add("step:Warehouse.ReplayOperations");
        FishWarehousePersistenceReplayService warehouseReplay = new(
            warehouseReplayLifecycle,
            () => engine.ActiveSaveFolder(),
            warehouseCapture.TryRecoverAtLoadComplete,
            warehousePersistence.HandleLoadComplete,
            () => warehousePersistence.CurrentState,
            warehouseReplayOperations,
            warehousePersistence.TryPersistReplayCheckpoint,
            resetLifecycle: () =>
            {
                warehouseCapture.ResetRuntimeReferences();
                warehouseReplayOperations.ResetRuntimeReferences();
                warehousePersistence.PrimeStateForLoad();
            },
            resetDeliveryRestoreState: engine.ResetWarehouseDeliveryRestore,
            prepareRuntimeForLoad: () =>
            {
                // A failed preparation is only warned about. The load continues.
                if (!warehouseRuntime.PrepareForLoad())
                {
                    warn("[Organized Crime] Fish Warehouse runtime Property could not be fully prepared for the next save load.");
                }
            },
            log: serviceLog);
        engine.CompositionTrace?.Add("step:Warehouse.ReplayService");
        root.WarehouseReplay = warehouseReplay;
        // Both engine hooks receive `engine.IsHost`. The write guard additionally consults
        // capture's degraded flag on each check.
        engine.ApplyWarehouseLoadCapture(
            engine.IsHost,
            () => engine.ActiveSaveFolder(),
            warehouseCapture,
            serviceLog);
        engine.ApplyWarehouseWriteGuard(
            engine.IsHost,
            () => warehouseCapture.IsDegraded);
        return new WarehouseOutputs(
            propertyHost,
            warehouseRuntime,
            warehousePersistence,
            warehouseCapture,
            warehouseReplay);
    }

    /// <summary>
    /// Ownership counts as unsettled while capture is `Imperfect` or `Protected`, or while
    /// persistence requires snapshot protection. A null service counts as settled on its side.
    /// </summary>
    private static bool IsOwnershipSettledForStory(
        FishWarehousePropertyCaptureService? captureService,
        FishWarehousePersistenceService? persistenceService)
    {
        FishWarehousePropertyCaptureState? captureState = captureService?.State;
        if (captureState is FishWarehousePropertyCaptureState.Imperfect
            or FishWarehousePropertyCaptureState.Protected)
        {
            return false;
        }

        return persistenceService?.RequiresSnapshotProtection != true;
    }
}
