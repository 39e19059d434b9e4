/*
 * Carries out the replay steps that the replay service calls each frame, rebuilding a captured
 * warehouse from the capture service's snapshots. Objects go back in one property loader call and
 * are then checked by GUID. Employees are added one per call, confirmed by their baked GUID and
 * counted per identity, and each attempt is reported to the staff-return announcer. The
 * per-identity counts, the object-replay flag and the announcer persist across calls, and
 * ResetRuntimeReferences clears them before another load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The replay's steps on the live warehouse: captured objects and employees go back into the
/// runtime property through the game's own property loader, one employee per step so the
/// staff-return banner can count them in, and held deliveries are released at the end.
/// </summary>
public sealed class FishWarehousePersistenceReplayOperations : IFishWarehousePersistenceReplayOperations
{
    private readonly IFishWarehousePropertyHost _host;
    private readonly FishWarehouseRuntimeService _runtime;
    private readonly FishWarehousePersistenceService _persistence;
    private readonly FishWarehousePropertyCaptureService _capture;
    private readonly Action<string> _log;
    private readonly FishWarehouseStaffReturnAnnouncer _announcer;
    /// <summary>
    /// Counts of employees this instance brought back, keyed by identity. Only confirmed additions
    /// raise a count, and the dictionary is passed to the announcer with every result.
    /// </summary>
    private readonly Dictionary<string, int> _replayedByIdentity = new(StringComparer.Ordinal);
    /// <summary>
    /// Object replay is required by default. ConfigureReplay can switch it off, and
    /// ResetRuntimeReferences switches it back on.
    /// </summary>
    private bool _objectReplayRequired = true;

    public FishWarehousePersistenceReplayOperations(
        IFishWarehousePropertyHost host,
        FishWarehouseRuntimeService runtime,
        FishWarehousePersistenceService persistence,
        FishWarehousePropertyCaptureService capture,
        Action<string> log)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _persistence = persistence ?? throw new ArgumentNullException(nameof(persistence));
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _announcer = new FishWarehouseStaffReturnAnnouncer(
            new FishWarehouseStaffReturnBannerSender(new FishWarehouseHudBannerTarget(), log), log);
    }

    /// <summary>
    /// Ready only once the runtime service is ready and the host has a native property to load
    /// into.
    /// </summary>
    public bool IsRuntimeReady => _runtime.IsRuntimeReady && _host.NativeProperty != null;

    /// <summary>
    /// Employees can walk once the property has its employee spawn and idle points.
    /// </summary>
    public bool IsNavigationReady => IsRuntimeReady && _host.IsEmployeeInfrastructureReady;

    public void ConfigureReplay(bool objectReplayRequired, int? employeeAgentTypeId)
    {
        _objectReplayRequired = objectReplayRequired;
    }

    /// <summary>
    /// A captured warehouse was owned, whatever the sidecar said, so it is rebuilt as owned.
    /// </summary>
    public void RequestOwnedRestore()
    {
        if (!_runtime.OwnershipUnlocked)
        {
            // Uses the sidecar's current state if there is one, otherwise the unowned state, and
            // changes only Owned. If ownership is already unlocked, nothing is applied again.
            _runtime.ApplyLoadedSaveState((_persistence.CurrentState ?? FishWarehouseSaveState.UnownedState()) with { Owned = true });
        }
    }

    public FishWarehouseReplayOperationResult ReplayObjects()
    {
        var property = _host.NativeProperty;
        if (property == null)
        {
            // No property yet means try again on the next call rather than fail.
            return FishWarehouseReplayOperationResult.Pending;
        }

        if (!_objectReplayRequired)
        {
            return FishWarehouseReplayOperationResult.Succeeded;
        }

        try
        {
            // Builds a property record that holds only the captured objects. Each object is
            // rebuilt from the raw JSON kept at inspection, so fields the snapshot does not name
            // are carried across.
            var data = new PropertyData { PropertyCode = property.PropertyCode };
            data.Objects.AddRange(_capture.Snapshots.Objects.Select(item => JsonSerializer.Deserialize<BuildableItemData>(item.RawJson)!));
            PropertyLoader.Apply(property, data);
            return FishWarehouseReplayOperationResult.Succeeded;
        }
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            return FishWarehouseReplayOperationResult.Failed("captured objects could not be rebuilt: " + error.Message);
        }
    }

    public FishWarehouseReplayOperationResult MarkObjectsReplayed()
    {
        var property = _host.NativeProperty;
        // With no property, every captured object counts as missing. Live GUIDs are formatted with
        // hyphens and compared ignoring case. For example, with 3 objects captured and 2 found,
        // the result fails with "1 captured object(s) are not in the warehouse."
        var present = property == null
            ? new HashSet<string>()
            : property.BuildableItems.ToArray().Where(item => item != null).Select(item => item.GUID.ToString("D")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = _capture.Snapshots.Objects.Count(item => !present.Contains(item.Guid));
        return missing == 0
            ? FishWarehouseReplayOperationResult.Succeeded
            : FishWarehouseReplayOperationResult.Failed($"{missing} captured object(s) are not in the warehouse.");
    }

    /// <summary>
    /// Brings back the next supported employee; Pending until all are back, with the banner
    /// counting them.
    /// </summary>
    public FishWarehouseReplayOperationResult ReplayEmployees()
    {
        var property = _host.NativeProperty;
        // Only employees the identity rules support are replayed. The rest are reported through
        // the capture service's unsupported list.
        var supported = _capture.Snapshots.Employees
            .Where(employee => FishWarehouseEmployeeIdentity.IsSupportedEmployee(employee.DataType, employee.Identity))
            .ToArray();
        if (property == null)
        {
            return FishWarehouseReplayOperationResult.Pending;
        }

        // Employees already present are matched by baked GUID ignoring case, so a repeated call
        // skips anyone who is already back.
        var present = property.Employees.ToArray().Where(npc => npc != null).Select(npc => npc.BakedGUID).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the first missing supported employee is loaded, so each call adds at most one
        // employee.
        var next = supported.FirstOrDefault(employee => !present.Contains(employee.Guid));
        string? failure = null;
        if (next is not null)
        {
            var data = new PropertyData { PropertyCode = property.PropertyCode };
            data.Employees.Add(JsonSerializer.Deserialize<EmployeeData>(next.RawJson)!);
            PropertyLoader.Apply(property, data);
            // Success is judged by finding the employee in the property after the load, not by the
            // loader call returning.
            if (property.Employees.ToArray().Any(npc => npc != null && npc.BakedGUID == next.Guid))
            {
                _replayedByIdentity[next.Identity] = _replayedByIdentity.GetValueOrDefault(next.Identity) + 1;
            }
            else
            {
                failure = $"employee {next.Guid} ({next.Identity}) could not be brought back.";
            }
        }

        // The number of supported employees back: those present before this call, plus the one
        // just added if it was confirmed. For example, with 3 supported and 1 present, adding the
        // next gives 2 and the state is Pending; the next call adds the third, gives 3 and
        // succeeds.
        var replayed = supported.Count(employee => present.Contains(employee.Guid)) + (next is not null && failure is null ? 1 : 0);
        // A failed addition outranks progress. Otherwise the state stays Pending until every
        // supported employee is counted.
        var state = failure is not null ? FishWarehouseEmployeeReplayState.Failed
            : replayed < supported.Length ? FishWarehouseEmployeeReplayState.Pending
            : FishWarehouseEmployeeReplayState.Succeeded;
        // The announcer receives every call's outcome along with whether employees can walk yet.
        _announcer.Observe(IsNavigationReady, new FishWarehouseEmployeeReplayResult(
            state, _capture.Snapshots.Employees.Count, supported.Length, replayed, _capture.UnsupportedEmployees,
            state == FishWarehouseEmployeeReplayState.Succeeded, failure!, failure!, null, _replayedByIdentity));
        return state switch
        {
            FishWarehouseEmployeeReplayState.Succeeded => FishWarehouseReplayOperationResult.Succeeded,
            FishWarehouseEmployeeReplayState.Failed => FishWarehouseReplayOperationResult.Failed(failure!),
            _ => FishWarehouseReplayOperationResult.Pending,
        };
    }

    /// <summary>
    /// Passes through to the delivery restore patch's flush. Its result decides whether the service
    /// moves past the deliveries phase.
    /// </summary>
    public FishWarehouseDeliveryRestoreFlushResult ReleaseDeliveries() => FishWarehouseDeliveryRestorePatch.Flush();

    public void ResetRuntimeReferences()
    {
        // Cleared so that counts and announcer state from one load do not carry into the next.
        _replayedByIdentity.Clear();
        _objectReplayRequired = true;
        _announcer.Reset();
    }
}
