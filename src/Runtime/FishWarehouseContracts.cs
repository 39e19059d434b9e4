/*
 * Declares the state and result enums and the port interfaces for the fish warehouse runtime:
 * employee capacity and points, lighting QA, persistence replay, player spawn points and a
 * staff-return banner. Each enum is int-backed and numbered from zero, so its first member is the
 * default, and several share a Pending, Succeeded and Failed shape. The two generic point targets
 * leave the point type open but constrain it to a class.
 */
#nullable enable annotations
#nullable disable warnings
namespace OrganizedCrime.Runtime
{
    using System.Collections.Generic;

    public enum FishWarehouseContinuousNavigationState
    {
        Inactive = 0,
        Settling = 1,
        Ready = 2,
        Failed = 3,
    }

    public enum FishWarehouseDeliveryActionKind
    {
        Dispatch = 0,
        Status = 1,
        StatusDisplay = 2,
    }

    public enum FishWarehouseEmployeeActiveMoveRestoreResult
    {
        NotRequired = 0,
        Pending = 1,
        Restored = 2,
        Failed = 3,
    }

    public enum FishWarehouseEmployeeFallbackConfigurationResult
    {
        Configured = 0,
        Pending = 1,
        Failed = 2,
    }

    public enum FishWarehouseEmployeeFallbackCreationResult
    {
        Started = 0,
        Failed = 1,
    }

    public enum FishWarehouseEmployeeHomeAdoptionResult
    {
        NoneFound = 0,
        Adopted = 1,
        MultipleFound = 2,
        Failed = 3,
    }

    public enum FishWarehouseEmployeeObservationResult
    {
        Ready = 0,
        Pending = 1,
        Failed = 2,
    }

    public enum FishWarehouseEmployeePrimaryLoadResult
    {
        Started = 0,
        LoaderUnavailable = 1,
        Failed = 2,
    }

    public enum FishWarehouseNativeNavigationBuildResult
    {
        Pending = 0,
        Succeeded = 1,
        Failed = 2,
    }

    public enum FishWarehouseNativeNavigationEmployeeScope
    {
        PropertyAssigned = 0,
        Global = 1,
    }

    public enum FishWarehousePropertyCaptureState
    {
        Inactive = 0,
        Captured = 1,
        RecoveryRequired = 2,
        Degraded = 3,
        Imperfect = 4,
        Protected = 5,
    }

    public enum FishWarehousePropertyReplayState
    {
        Pending = 0,
        Succeeded = 1,
        Failed = 2,
    }

    /// <summary>
    /// This enum is internal, and its two members name the choice between running the original and
    /// suppressing it with an empty result.
    /// </summary>
    internal enum FishWarehousePropertyWriteGuardDecision
    {
        RunOriginal = 0,
        SuppressWithEmptyResult = 1,
    }

    public enum FishWarehouseReplayOperationState
    {
        Pending = 0,
        Succeeded = 1,
        Failed = 2,
    }

    public interface IFishWarehouseEmployeeCapacitySource
    {
        int ReadTierCapacity();
        int ReadPendingEmployeeCount();
    }

    /// <summary>
    /// TPoint must be a reference type, so implementations hold points as object references.
    /// CreatePoint makes the points that SetSpawnPoint and SetIdlePoints then take, and
    /// SpawnPointRetained checks a point that was already handed over.
    /// </summary>
    public interface IFishWarehouseEmployeeInfrastructureTarget<TPoint> where TPoint : class
    {
        /// <summary>
        /// EmployeeCapacity can be set, while HeldEmployeeCount is read-only.
        /// </summary>
        int EmployeeCapacity { get; set; }
        int HeldEmployeeCount { get; }
        TPoint CreatePoint(string name, float x, float y, float z);
        void SetSpawnPoint(TPoint spawn);
        bool SpawnPointRetained(TPoint spawn);
        void SetIdlePoints(IReadOnlyList<TPoint> points);
        /// <summary>
        /// Gives a count that can be checked against the list passed to SetIdlePoints.
        /// </summary>
        int ReadIdlePointCount();
        string PointName(TPoint point);
        void Teardown();
    }

    public interface IFishWarehouseLightingOwnerQa
    {
        bool LightingActive { get; }
        bool TryAddLampAbovePlayer();
        bool TryRemoveMostRecentLamp();
        bool TryAdjustMostRecentLampHeight(float delta);
        bool TryAdjustAllLampIntensity(float delta);
        bool TryToggleMostRecentLampYaw();
        bool TryLogLampLayout();
    }

    public interface IFishWarehousePersistenceReplayOperations
    {
        bool IsRuntimeReady { get; }
        bool IsNavigationReady { get; }
        /// <summary>
        /// employeeAgentTypeId is a nullable int, so replay can be configured without an agent type
        /// by passing null.
        /// </summary>
        void ConfigureReplay(bool objectReplayRequired, int? employeeAgentTypeId);
        void RequestOwnedRestore();
        /// <summary>
        /// Each replay step returns a FishWarehouseReplayOperationResult, while ReleaseDeliveries
        /// returns a separate FishWarehouseDeliveryRestoreFlushResult.
        /// </summary>
        FishWarehouseReplayOperationResult ReplayObjects();
        FishWarehouseReplayOperationResult MarkObjectsReplayed();
        FishWarehouseReplayOperationResult ReplayEmployees();
        FishWarehouseDeliveryRestoreFlushResult ReleaseDeliveries();
    }

    public interface IFishWarehousePlayerSpawnTarget<TPoint> where TPoint : class
    {
        /// <summary>
        /// Spawn points carry a yaw in degrees, unlike employee points. TryGroundExterior reports
        /// through a bool, and SpawnsRetained tests the exterior and interior points together.
        /// </summary>
        TPoint CreateSpawnPoint(string name, float x, float y, float z, float yawDegrees);
        bool TryGroundExterior(TPoint point);
        void SetExteriorSpawn(TPoint spawn);
        void SetInteriorSpawn(TPoint spawn);
        bool SpawnsRetained(TPoint exterior, TPoint interior);
        void Teardown();
    }

    public interface IFishWarehouseStaffReturnBannerSender
    {
        bool TryShow(string text);
        /// <summary>
        /// TryHideOwn reports a bool, while Reset returns nothing.
        /// </summary>
        bool TryHideOwn();
        void Reset();
    }
}
