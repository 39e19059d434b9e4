using System.Linq;

namespace OrganizedCrime.Model;

public sealed record FishWarehousePlayerSpawnPointDefinition(
    string Name,
    float X,
    float Y,
    float Z,
    float YawDegrees);

/// <summary>
/// Player feet placement for the warehouse interior and its local exterior
/// approach.
///
/// Exterior:  feet (1.2, 0.0, 9.9), yaw   0
/// Interior:  feet (-8.4, 0.0, 4.8), yaw  90
/// </summary>
public static class FishWarehousePlayerSpawnDefinition
{
    /// <summary>
    /// Exterior arrival point in front of the dock.
    /// </summary>
    public static FishWarehousePlayerSpawnPointDefinition PlayerExteriorSpawn { get; } = new(
        "OC_FishWarehouse_PlayerExteriorSpawn",
        X: 1.2f,
        Y: 0.0f,
        Z: 9.9f,
        YawDegrees: 0.0f);

    /// <summary>
    /// Interior arrival point.
    /// </summary>
    public static FishWarehousePlayerSpawnPointDefinition PlayerInteriorSpawn { get; } = new(
        "OC_FishWarehouse_PlayerInteriorSpawn",
        X: -8.4f,
        Y: 0.0f,
        Z: 4.8f,
        YawDegrees: 90.0f);

    /// <summary>
    /// Minimum XZ separation between the player-exterior feet anchor and every
    /// employee idle marker.
    /// </summary>
    public const float ExteriorIdleClearance = 0.8f;

    /// <summary>
    /// Player layout eligibility: interior is inside the warehouse, exterior is
    /// outside it, and the exterior feet anchor keeps clear of the idle points.
    /// </summary>
    public static bool HasValidLayout()
    {
        // The interior must be inside the room and the exterior outside it before the idle
        // clearance is checked.
        return IsInsideRoom(PlayerInteriorSpawn)
               && !IsInsideRoom(PlayerExteriorSpawn)
               && ExteriorClearsIdleBlock();
    }

    /// <summary>
    /// True when the point lies within the symmetric X/Z extents of the room
    /// and between the floor and a height of 5.8.
    /// </summary>
    public static bool IsInsideRoom(FishWarehousePlayerSpawnPointDefinition point)
    {
        // X and Z are tested by absolute value against MaxX and MaxZ, so the accepted X range is
        // -11.6..11.6 rather than MinX..MaxX. Y must lie in 0..5.8, inside the room's -0.5..6.3.
        // For example, interior (-8.4, 4.8) passes (8.4 ≤ 11.6, 4.8 ≤ 6.9), while exterior Z 9.9
        // exceeds 6.9.
        return System.Math.Abs(point.X) <= FishWarehousePropertyBoundsDefinition.MaxX
               && System.Math.Abs(point.Z) <= FishWarehousePropertyBoundsDefinition.MaxZ
               && point.Y >= 0.0f
               && point.Y <= 5.8f;
    }

    public static bool ExteriorClearsIdleBlock()
    {
        // All() returns true for an empty IdlePoints list, so having no idle markers always
        // clears.
        return FishWarehouseEmployeeInfrastructureDefinition.IdlePoints.All(idle =>
            DistanceXZ(PlayerExteriorSpawn.X, PlayerExteriorSpawn.Z, idle.X, idle.Z) >= ExteriorIdleClearance);
    }

    private static float DistanceXZ(float x1, float z1, float x2, float z2)
    {
        var dx = x1 - x2;
        var dz = z1 - z2;
        return System.MathF.Sqrt(dx * dx + dz * dz);
    }
}
