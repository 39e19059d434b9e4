using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// A native property of the map that the mod takes over at runtime: it is found by its code, and
/// every property-local coordinate of the warehouse definitions is read in its transform.
/// </summary>
public sealed record RuntimePropertyDefinition(
    string PropertyCode,
    FishWarehousePoint NpcSpawnLocal,
    FishWarehouseDockDefinition Dock)
{
    /// <summary>
    /// Employees arrive at the west end by their idle block; delivery vans park at the dock in
    /// the street frontage east of the player's arrival point.
    /// </summary>
    public static RuntimePropertyDefinition FishWarehouse { get; } = new(
        "oc_fishwarehouse",
        new FishWarehousePoint(-12.0f, 0.0f, 0.5f),
        new FishWarehouseDockDefinition("OC_FishWarehouse_Dock", 6.0f, 10.0f, 4.0f, 6.0f, 0.0f));

    /// <summary>
    /// The live native property with this code, or null while the world has none.
    /// </summary>
    public Il2CppScheduleOne.Property.Property? FindNative()
    {
        foreach (var property in Il2CppScheduleOne.Property.Property.Properties)
        {
            if (property != null && property.PropertyCode == PropertyCode)
            {
                return property;
            }
        }

        return null;
    }
}
