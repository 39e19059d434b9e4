using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OrganizedCrime.Core.Persistence;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Takes the Fish Warehouse's native property record out of the vanilla load, because the
/// runtime property it belongs to is only rebuilt after loading. Four steps, each recorded:
/// the record's bytes are copied beside the sidecar, inspected into typed snapshots, retained
/// for the replay, and the Captured checkpoint is persisted. What failed decides the state.
/// </summary>
public sealed class FishWarehousePropertyCaptureService
{
    public const string ProtectedCopyFileName = "fish-warehouse-property.json";

    private readonly FishWarehousePropertySnapshotStore _snapshots;
    private readonly FishWarehouseNativePropertySnapshotInspector _inspector;
    private readonly FishWarehousePersistenceService _persistence;
    private readonly FishWarehouseReplayLifecycle _lifecycle;
    private readonly Action<string> _log;
    private IReadOnlyList<FishWarehouseUnsupportedEmployeeRecord> _unsupported = Array.Empty<FishWarehouseUnsupportedEmployeeRecord>();

    public FishWarehousePropertyCaptureService(
        FishWarehousePropertySnapshotStore snapshots,
        FishWarehouseNativePropertySnapshotInspector inspector,
        FishWarehousePersistenceService persistence,
        FishWarehouseReplayLifecycle lifecycle,
        Action<string> log)
    {
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        _inspector = inspector ?? throw new ArgumentNullException(nameof(inspector));
        _persistence = persistence ?? throw new ArgumentNullException(nameof(persistence));
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public FishWarehousePropertyCaptureState State { get; private set; } = FishWarehousePropertyCaptureState.Inactive;

    internal FishWarehousePropertyCaptureAttempt? LastAttempt { get; private set; }

    internal FishWarehousePropertySnapshotStore Snapshots => _snapshots;

    public IReadOnlyList<FishWarehouseUnsupportedEmployeeRecord> UnsupportedEmployees => _unsupported;

    /// <summary>
    /// The captured employees the replay will bring back; empty once they are back or when nothing
    /// usable was captured.
    /// </summary>
    public IReadOnlyCollection<FishWarehouseNativePropertyEmployeeSnapshot> CapturedEmployeeRecords =>
        State is FishWarehousePropertyCaptureState.Captured or FishWarehousePropertyCaptureState.Imperfect or FishWarehousePropertyCaptureState.RecoveryRequired
        && _lifecycle.Phase < FishWarehouseReplayPhase.EmployeesReplayed
            ? _snapshots.Employees.Where(IsSupported).ToArray()
            : Array.Empty<FishWarehouseNativePropertyEmployeeSnapshot>();

    /// <summary>
    /// The native record on disk is then the only good copy of the warehouse (capture failed, or
    /// the replay has not put it back yet), so the game must not write the runtime property over
    /// it.
    /// </summary>
    public bool IsDegraded =>
        State is FishWarehousePropertyCaptureState.Degraded or FishWarehousePropertyCaptureState.Protected
        || _persistence.RequiresSnapshotProtection;

    internal FishWarehousePropertyCapturePolicyDecision Capture(string mainPath, string? saveFolder)
    {
        var attempt = new FishWarehousePropertyCaptureAttempt(false, false, false, false, null!);
        if (!TryProtectBytes(mainPath, saveFolder, out var raw, out var reason))
        {
            return Finish(FishWarehousePropertyCaptureState.Degraded, attempt with { FailureReason = reason });
        }

        attempt = attempt with { ByteProtectionSucceeded = true };
        if (!TryRetain(raw, out reason))
        {
            return Finish(FishWarehousePropertyCaptureState.Protected, attempt with { FailureReason = reason });
        }

        attempt = attempt with { InspectionSucceeded = true, TypedPayloadRetentionSucceeded = true };
        var checkpointed = _lifecycle.TryAdvance(FishWarehouseReplayPhase.Captured)
            && _persistence.TryPersistReplayCheckpoint(FishWarehouseReplayPhase.Captured);
        return checkpointed
            ? Finish(CapturedState(), attempt with { CheckpointPersistenceSucceeded = true })
            : Finish(FishWarehousePropertyCaptureState.RecoveryRequired, attempt with { FailureReason = "the Captured checkpoint could not be written." });
    }

    /// <summary>
    /// At load complete: a capture whose checkpoint could not be written retries it now that the
    /// sidecar is loaded; with no native record this load but an unfinished replay on record, the
    /// protected copy is captured instead. True when a replayable capture is held.
    /// </summary>
    public bool TryRecoverAtLoadComplete()
    {
        if (State == FishWarehousePropertyCaptureState.RecoveryRequired
            && _persistence.TryPersistReplayCheckpoint(_lifecycle.Phase))
        {
            LastAttempt = LastAttempt! with { CheckpointPersistenceSucceeded = true, FailureReason = null! };
            State = CapturedState();
        }
        else if (State == FishWarehousePropertyCaptureState.Inactive
            && _persistence.CurrentState?.ReplayCheckpoint is >= FishWarehouseReplayPhase.Captured and < FishWarehouseReplayPhase.Complete
            && TryProtectedCopyPath(out var copy) && File.Exists(copy)
            && TryRetain(File.ReadAllText(copy), out _)
            && _lifecycle.TryAdvance(FishWarehouseReplayPhase.Captured)
            && _persistence.TryPersistReplayCheckpoint(FishWarehouseReplayPhase.Captured))
        {
            LastAttempt = new FishWarehousePropertyCaptureAttempt(true, true, true, true, null!);
            State = CapturedState();
            _log("Fish Warehouse property recovered from its protected copy.");
        }

        return FishWarehousePropertyCapturePolicy.PermitsReplay(new FishWarehousePropertyCaptureResult(State));
    }

    public FishWarehouseCaptureRecoveryPrerequisites GetRecoveryPrerequisites(FishWarehouseReplayPhase checkpoint)
    {
        var prerequisites = LastAttempt?.ToRecoveryPrerequisites() ?? new FishWarehouseCaptureRecoveryPrerequisites(false, false, false, false);
        return prerequisites with
        {
            CheckpointPersistenceSucceeded = prerequisites.CheckpointPersistenceSucceeded
                && checkpoint is >= FishWarehouseReplayPhase.Captured and < FishWarehouseReplayPhase.Complete,
        };
    }

    public void ResetRuntimeReferences()
    {
        State = FishWarehousePropertyCaptureState.Inactive;
        LastAttempt = null;
        _unsupported = Array.Empty<FishWarehouseUnsupportedEmployeeRecord>();
    }

    public void Reset() => ResetRuntimeReferences();

    private FishWarehousePropertyCaptureState CapturedState() =>
        _unsupported.Count > 0 ? FishWarehousePropertyCaptureState.Imperfect : FishWarehousePropertyCaptureState.Captured;

    private bool TryRetain(string raw, out string reason)
    {
        if (!_inspector.TryInspect(raw, out var objects, out var employees, out reason))
        {
            return false;
        }

        _snapshots.Retain(objects, employees);
        _unsupported = employees.Where(employee => !IsSupported(employee))
            .Select(employee => new FishWarehouseUnsupportedEmployeeRecord(employee.Guid, employee.DataType, "no replay for this employee kind"))
            .ToArray();
        return true;
    }

    private static bool IsSupported(FishWarehouseNativePropertyEmployeeSnapshot employee) =>
        FishWarehouseEmployeeIdentity.IsSupportedEmployee(employee.DataType, employee.Identity);

    private FishWarehousePropertyCapturePolicyDecision Finish(FishWarehousePropertyCaptureState state, FishWarehousePropertyCaptureAttempt attempt)
    {
        State = state;
        LastAttempt = attempt;
        _log($"Fish Warehouse property capture: {state}" + (attempt.FailureReason is { } reason ? " (" + reason + ")" : "."));
        return new FishWarehousePropertyCapturePolicyDecision(false, new FishWarehousePropertyCaptureResult(state, attempt.FailureReason));
    }

    /// <summary>
    /// Copies the record's bytes beside the sidecar (temporary file, then replace), so they survive
    /// whatever the game later writes over the original.
    /// </summary>
    private bool TryProtectBytes(string mainPath, string? saveFolder, out string raw, out string reason)
    {
        raw = string.Empty;
        reason = string.Empty;
        try
        {
            if (!TryProtectedCopyPath(saveFolder, out var copy))
            {
                reason = "the active save folder could not hold the protected copy.";
                return false;
            }

            var bytes = File.ReadAllBytes(mainPath);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.WriteAllBytes(copy + ".tmp", bytes);
            File.Move(copy + ".tmp", copy, overwrite: true);
            raw = System.Text.Encoding.UTF8.GetString(bytes);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            reason = "the property record could not be protected: " + error.Message;
            return false;
        }
    }

    private bool TryProtectedCopyPath(out string path) => TryProtectedCopyPath(_persistence.ActiveSaveFolder, out path);

    private static bool TryProtectedCopyPath(string? saveFolder, out string path)
    {
        path = string.Empty;
        if (!SidecarPath.TryValidate(saveFolder, ProtectedCopyFileName, SidecarPathWording.Short, out var sidecar, out _))
        {
            return false;
        }

        path = sidecar!.SidecarFilePath;
        return true;
    }
}
