using System;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Where the replay of a captured warehouse stands. Phases only move forward one at a time, from
/// Captured to Complete; Failed ends a replay from any active phase. Whether a saved checkpoint
/// may be recovered from is asked of the capture that made it.
/// </summary>
public sealed class FishWarehouseReplayLifecycle
{
    private readonly Func<FishWarehouseReplayPhase, FishWarehouseCaptureRecoveryPrerequisites> _prerequisites;

    public FishWarehouseReplayLifecycle(Func<FishWarehouseReplayPhase, FishWarehouseCaptureRecoveryPrerequisites> prerequisites)
    {
        _prerequisites = prerequisites ?? throw new ArgumentNullException(nameof(prerequisites));
    }

    public FishWarehouseReplayPhase Phase { get; private set; } = FishWarehouseReplayPhase.Inactive;

    public bool IsActive => Phase is not (FishWarehouseReplayPhase.Inactive or FishWarehouseReplayPhase.Complete or FishWarehouseReplayPhase.Failed);

    public bool TryAdvance(FishWarehouseReplayPhase next)
    {
        var expected = Phase == FishWarehouseReplayPhase.Inactive
            ? FishWarehouseReplayPhase.Captured
            : Phase + 1;
        if (Phase is FishWarehouseReplayPhase.Complete or FishWarehouseReplayPhase.Failed || next != expected)
        {
            return false;
        }

        Phase = next;
        return true;
    }

    public void Fail()
    {
        if (IsActive)
        {
            Phase = FishWarehouseReplayPhase.Failed;
        }
    }

    public bool CanRecoverFrom(FishWarehouseReplayPhase checkpoint) =>
        _prerequisites(checkpoint).AllSucceeded;

    public void Reset()
    {
        Phase = FishWarehouseReplayPhase.Inactive;
    }
}
