namespace OrganizedCrime.Model;

/// <summary>
/// A captured employee the replay cannot bring back (a role other than botanist, chemist, cleaner
/// or packager), kept so the failure can say who was left behind.
/// </summary>
public sealed record FishWarehouseUnsupportedEmployeeRecord(string EmployeeGuid, string DataType, string Reason);

/// <summary>
/// A loading dock footprint on the property, in property-local metres: centre, width along its
/// own X, depth along its own Z, and its yaw.
/// </summary>
public sealed record FishWarehouseDockDefinition(
    string Name,
    float CenterX,
    float CenterZ,
    float Width,
    float Depth,
    float YawDegrees);

public static class FishWarehouseLoadingDockDefinition
{
    /// <summary>
    /// Half extents on X (Item1) and Z (Item2) of the axis-aligned box around a yawed dock, so the
    /// frontage checks can stay axis-aligned.
    /// </summary>
    public static (float, float) GetAxisAlignedHalfExtents(FishWarehouseDockDefinition dock)
    {
        ArgumentNullException.ThrowIfNull(dock);
        double yaw = dock.YawDegrees * Math.PI / 180d;
        double cos = Math.Abs(Math.Cos(yaw));
        double sin = Math.Abs(Math.Sin(yaw));
        double halfWidth = dock.Width / 2d;
        double halfDepth = dock.Depth / 2d;
        return ((float)(cos * halfWidth + sin * halfDepth), (float)(sin * halfWidth + cos * halfDepth));
    }
}

/// <summary>
/// A box the garage crossing asks the physics world about, in world space.
/// </summary>
public sealed record FishWarehouseGarageOverlapBoxRequest(FishWarehousePoint Center, FishWarehousePoint HalfExtents);

/// <summary>
/// One object the overlap box touched, by its scene path.
/// </summary>
public sealed record FishWarehouseGarageOverlapBoxHit(string Path);

/// <summary>
/// A renderer or collider of the garage panel that the crossing switches off and on again.
/// </summary>
public sealed record FishWarehouseGarageTargetComponent(string Path, FishWarehouseGarageTargetComponentKind Kind);

/// <summary>
/// Where the warehouse's employees wait when idle: four rows of five at the west end, away from
/// the interior arrival point and the dock, one point for each employee of the top capacity tier.
/// </summary>
public static class FishWarehouseEmployeeInfrastructureDefinition
{
    public static IReadOnlyList<FishWarehousePoint> IdlePoints { get; } =
        (from z in new[] { -5.5f, -4.0f, -2.5f, -1.0f }
         from x in new[] { -14.0f, -12.5f, -11.0f, -9.5f, -8.0f }
         select new FishWarehousePoint(x, 0.0f, z)).ToArray();
}
