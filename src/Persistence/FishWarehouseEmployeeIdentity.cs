/*
 * Maps employee save data-type names to short identity strings for four supported kinds.
 */
using System;

namespace OrganizedCrime.Persistence
{
    internal static class FishWarehouseEmployeeIdentity
    {
        internal static string FromDataType(string dataType) =>
            TryMapDataType(dataType) ?? dataType;

        /// <summary>
        /// True only when the data type is supported and its mapped name equals the identity
        /// exactly, case included.
        /// </summary>
        internal static bool IsSupportedEmployee(string dataType, string identity) =>
            TryMapDataType(dataType) is { } mapped && string.Equals(mapped, identity, StringComparison.Ordinal);

        internal static string TryMapDataType(string dataType) => dataType switch
        {
            "BotanistData" => "Botanist",
            "ChemistData" => "Chemist",
            "CleanerData" => "Cleaner",
            "PackagerData" => "Packager",
            _ => null,
        };
    }
}
