namespace OrganizedCrime.Model;

public readonly record struct FishWarehousePoint(float X, float Y, float Z);

/// <summary>
/// Axis-aligned interior room volume of the warehouse.
/// </summary>
public static class FishWarehousePropertyBoundsDefinition
{
    /// <summary>
    /// Room extents: X -15.5..11.6 (27.1 wide); Z -6.9..6.9 (13.8 deep);
    /// Y -0.5..6.3 (6.8 tall).
    /// </summary>
    public const float MinX = -15.5f;
    public const float MaxX = 11.6f;
    public const float MinY = -0.5f;
    public const float MaxY = 6.3f;
    public const float MinZ = -6.9f;
    public const float MaxZ = 6.9f;

    /// <summary>True when the world point lies within the owned room volume.</summary>
    public static bool Contains(float x, float y, float z)
    {
        // Bounds are inclusive, so a point exactly on a face counts as inside.
        return x >= MinX && x <= MaxX
               && y >= MinY && y <= MaxY
               && z >= MinZ && z <= MaxZ;
    }

    /// <summary>
    /// True only if both the bounds root and its collider are active.
    /// </summary>
    public static bool IsStagedAttachmentUsable(bool boundsRootActiveSelf, bool colliderEnabled)
    {
        // Both flags are required. An active root with a disabled collider is not usable.
        return boundsRootActiveSelf && colliderEnabled;
    }
}
