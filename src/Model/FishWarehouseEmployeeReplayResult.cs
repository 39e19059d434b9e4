/*
 * Immutable result of replaying captured fish-warehouse employees: employee counts at each stage,
 * the unsupported records, whether the employees-replayed step may advance, and the failure
 * reasons.
 */
using System.Collections.Generic;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Model;

/// <summary>
/// The two trailing collections default to null when they are omitted.
/// </summary>
public sealed record FishWarehouseEmployeeReplayResult(
    FishWarehouseEmployeeReplayState State,
    int CapturedEmployeeCount,
    int SupportedCapturedEmployeeCount,
    int ReplayedEmployeeCount,
    IReadOnlyList<FishWarehouseUnsupportedEmployeeRecord> UnsupportedEmployees,
    bool CanAdvanceEmployeesReplayed,
    string PrimaryFailureReason,
    string FailureReason,
    IReadOnlyList<string>? InventoryRestoredEmployeeGuids = null,
    IReadOnlyDictionary<string, int>? ReplayedEmployeesByIdentity = null);
