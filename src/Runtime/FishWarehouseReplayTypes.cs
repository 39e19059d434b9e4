namespace OrganizedCrime.Runtime;

/// <summary>
/// The four capture steps a replay checkpoint needs behind it; recovery at load runs only when all
/// of them succeeded for the checkpoint in question.
/// </summary>
public sealed record FishWarehouseCaptureRecoveryPrerequisites(
    bool ByteProtectionSucceeded,
    bool InspectionSucceeded,
    bool TypedPayloadRetentionSucceeded,
    bool CheckpointPersistenceSucceeded)
{
    public bool AllSucceeded =>
        ByteProtectionSucceeded && InspectionSucceeded && TypedPayloadRetentionSucceeded && CheckpointPersistenceSucceeded;
}

/// <summary>
/// Which captures may be replayed onto the runtime property.
/// </summary>
internal static class FishWarehousePropertyCapturePolicy
{
    /// <summary>
    /// A full capture replays; an imperfect one (some employees could not be kept) replays what it
    /// holds. Protected, degraded or missing captures never replay, so a half-read native record is
    /// not written into the world.
    /// </summary>
    public static bool PermitsReplay(FishWarehousePropertyCaptureResult? result) =>
        result?.State is FishWarehousePropertyCaptureState.Captured or FishWarehousePropertyCaptureState.Imperfect;
}

/// <summary>
/// One replay step's outcome: Pending means ask again next frame.
/// </summary>
public sealed record FishWarehouseReplayOperationResult(FishWarehouseReplayOperationState State, string? FailureReason = null)
{
    public static FishWarehouseReplayOperationResult Succeeded { get; } = new(FishWarehouseReplayOperationState.Succeeded);

    public static FishWarehouseReplayOperationResult Pending { get; } = new(FishWarehouseReplayOperationState.Pending);

    public static FishWarehouseReplayOperationResult Failed(string reason) => new(FishWarehouseReplayOperationState.Failed, reason);
}

/// <summary>
/// How many held deliveries were let through when the replay released them.
/// </summary>
public sealed record FishWarehouseDeliveryRestoreFlushResult(bool Succeeded, int ReleasedCount, string? FailureReason = null);

/// <summary>
/// The native runtime property's life, see RuntimePropertyLifecycle for the allowed moves.
/// </summary>
public enum RuntimePropertyLifecycleState
{
    Unavailable,
    Ready,
    Starting,
    Spawned,
    Unloading,
    Failed,
}
