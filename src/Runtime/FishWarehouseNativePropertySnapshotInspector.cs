/*
 * Parses the game's property JSON into employee and object snapshots in one pass. Employees are
 * read before Objects because each object's home flag depends on the employees' bed GUIDs. A
 * missing property, a wrong value type or a blank required id fails the whole read with a reason
 * and empty lists, so a caller never gets a partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Reads the game's saved property record into typed snapshots, keeping each entry's raw JSON so
/// nothing the snapshot does not name is lost. A bed that some employee calls home is marked as a
/// saved home.
/// </summary>
public sealed class FishWarehouseNativePropertySnapshotInspector
{
    public bool TryInspect(
        string rawJson,
        out IReadOnlyList<FishWarehouseNativePropertyObjectSnapshot> objects,
        out IReadOnlyList<FishWarehouseNativePropertyEmployeeSnapshot> employees,
        out string failureReason)
    {
        // The outputs start empty, so a failed read leaves empty lists rather than nulls.
        objects = Array.Empty<FishWarehouseNativePropertyObjectSnapshot>();
        employees = Array.Empty<FishWarehouseNativePropertyEmployeeSnapshot>();
        failureReason = string.Empty;
        try
        {
            using var document = JsonDocument.Parse(rawJson);
            var root = document.RootElement;
            // ToArray runs the reads inside the try, before the document is disposed at the end of
            // the using block.
            var readEmployees = root.GetProperty("Employees").EnumerateArray().Select(element =>
            {
                var dataType = element.GetProperty("DataType").GetString() ?? string.Empty;
                return new FishWarehouseNativePropertyEmployeeSnapshot(
                    Required(element, "GUID"),
                    dataType,
                    FishWarehouseEmployeeIdentity.FromDataType(dataType),
                    element.GetProperty("PaidForToday").GetBoolean(),
                    element.GetProperty("BedGUID").GetString() ?? string.Empty,
                    element.GetProperty("StationGUIDs").EnumerateArray().Select(station => station.GetString() ?? string.Empty).ToArray(),
                    element.GetRawText());
            }).ToArray();
            // Bed GUIDs are compared ignoring case, and an employee with an empty BedGUID adds no
            // home. For example, beds "AB" and "" give the set {"AB"}, so an object with GUID "ab"
            // is marked as a home.
            var homes = readEmployees.Select(employee => employee.BedGuid).Where(guid => guid.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            objects = root.GetProperty("Objects").EnumerateArray().Select(element =>
            {
                var guid = Required(element, "GUID");
                return new FishWarehouseNativePropertyObjectSnapshot(
                    guid,
                    element.GetProperty("GridGUID").GetString() ?? string.Empty,
                    element.GetProperty("LoadOrder").GetInt32(),
                    Required(element, "ItemID"),
                    homes.Contains(guid),
                    element.GetRawText());
            }).ToArray();
            employees = readEmployees;
            return true;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            failureReason = "the Fish Warehouse property record could not be read: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Used for ids that must be present. Null, empty or whitespace throws FormatException, which
    /// TryInspect turns into its failure reason.
    /// </summary>
    private static string Required(JsonElement element, string name)
    {
        var value = element.GetProperty(name).GetString();
        return string.IsNullOrWhiteSpace(value)
            ? throw new FormatException($"a record had no {name}.")
            : value;
    }
}
