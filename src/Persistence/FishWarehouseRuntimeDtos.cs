/*
 * Immutable snapshots of native property objects and employees, each holding parsed fields
 * alongside the raw JSON.
 */
using System.Collections.Generic;

namespace OrganizedCrime.Persistence
{
    public sealed record FishWarehouseNativePropertyObjectSnapshot(
        string Guid, string GridGuid, int LoadOrder, string ItemId, bool IsSavedHome, string RawJson);

    public sealed record FishWarehouseNativePropertyEmployeeSnapshot(
        string Guid, string DataType, string Identity, bool PaidForToday,
        string BedGuid, IReadOnlyList<string> StationGuids, string RawJson);
}
