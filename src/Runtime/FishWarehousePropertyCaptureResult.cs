/*
 * Immutable records that carry the outcome of a fish warehouse property capture. An attempt holds
 * four step flags, and its recovery prerequisites copy them in the same order. A policy decision
 * pairs a run-original flag with a result.
 */
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

public sealed record FishWarehousePropertyCaptureResult(
	FishWarehousePropertyCaptureState State,
	string FailureReason = null)
{
	public FishWarehousePropertyCaptureState State { get; init; } = State;
	public string FailureReason { get; init; } = FailureReason;
	/// <summary>
	/// FailureDetail is not a positional parameter, so it stays null unless set in an object
	/// initializer or a with-expression.
	/// </summary>
	public string FailureDetail { get; init; }
}

internal sealed record FishWarehousePropertyCaptureAttempt(
	bool ByteProtectionSucceeded,
	bool InspectionSucceeded,
	bool TypedPayloadRetentionSucceeded,
	bool CheckpointPersistenceSucceeded,
	string FailureReason)
{
	public bool ByteProtectionSucceeded { get; init; } = ByteProtectionSucceeded;
	public bool InspectionSucceeded { get; init; } = InspectionSucceeded;
	public bool TypedPayloadRetentionSucceeded { get; init; } = TypedPayloadRetentionSucceeded;
	public bool CheckpointPersistenceSucceeded { get; init; } = CheckpointPersistenceSucceeded;
	public string FailureReason { get; init; } = FailureReason;
	public string FailureDetail { get; init; }
	/// <summary>
	/// True only when all four flags are true; one false step, such as failed checkpoint
	/// persistence, makes it false.
	/// </summary>
	public bool AllSucceeded =>
		ByteProtectionSucceeded
			&& InspectionSucceeded
			&& TypedPayloadRetentionSucceeded
			&& CheckpointPersistenceSucceeded;

	public FishWarehouseCaptureRecoveryPrerequisites ToRecoveryPrerequisites() =>
		new(
			ByteProtectionSucceeded,
			InspectionSucceeded,
			TypedPayloadRetentionSucceeded,
			CheckpointPersistenceSucceeded);
}

internal sealed record FishWarehousePropertyCapturePolicyDecision(
	bool RunOriginal,
	FishWarehousePropertyCaptureResult Result)
{
	public bool RunOriginal { get; init; } = RunOriginal;
	public FishWarehousePropertyCaptureResult Result { get; init; } = Result;
	/// <summary>
	/// This is computed on every read, so a with-expression that replaces Result changes its value.
	/// </summary>
	public bool PermitsReplay => FishWarehousePropertyCapturePolicy.PermitsReplay(Result);
}
