/*
 * Value types for an axis-aligned X/Z rectangle and integer grid cells; the bounds are valid only
 * with finite edges and each minimum below its maximum.
 */
namespace OrganizedCrime.Model;

public readonly record struct FishWarehouseFootprintBounds(
    float MinimumX,
    float MaximumX,
    float MinimumZ,
    float MaximumZ)
{
    public bool IsValid =>
        float.IsFinite(MinimumX) && float.IsFinite(MaximumX) &&
        float.IsFinite(MinimumZ) && float.IsFinite(MaximumZ) &&
        MinimumX < MaximumX && MinimumZ < MaximumZ;

    public bool Contains(float x, float z) =>
        IsValid && float.IsFinite(x) && float.IsFinite(z) &&
        x >= MinimumX && x <= MaximumX && z >= MinimumZ && z <= MaximumZ;

    /// <summary>
    /// Every side moves inward by distance with no check, so a large distance yields bounds where
    /// IsValid is false.
    /// </summary>
    public FishWarehouseFootprintBounds Inset(float distance) =>
        new(MinimumX + distance, MaximumX - distance, MinimumZ + distance, MaximumZ - distance);
}

public readonly record struct FishWarehouseGridCellCoordinate(int X, int Y);
