/*
 * Axis-aligned rectangle on the X/Z plane that tests whether a dock's footprint fits inside it and
 * whether two such rectangles intersect.
 */
namespace OrganizedCrime.Model;

public sealed record FishWarehouseFrontageBounds(float MinX, float MaxX, float MinZ, float MaxZ)
{
    public bool Contains(FishWarehouseDockDefinition dock)
    {
        // Item1 is the X half extent and Item2 the Z half extent, so a dock at CenterX 5 with half
        // extent 2 spans 3 to 7, and touching edges still count as inside.
        return dock.CenterX - FishWarehouseLoadingDockDefinition.GetAxisAlignedHalfExtents(dock).Item1 >= MinX &&
               dock.CenterX + FishWarehouseLoadingDockDefinition.GetAxisAlignedHalfExtents(dock).Item1 <= MaxX &&
               dock.CenterZ - FishWarehouseLoadingDockDefinition.GetAxisAlignedHalfExtents(dock).Item2 >= MinZ &&
               dock.CenterZ + FishWarehouseLoadingDockDefinition.GetAxisAlignedHalfExtents(dock).Item2 <= MaxZ;
    }

    public bool Overlaps(FishWarehouseFrontageBounds other)
    {
        // Edges are inclusive, so rectangles that only share a border (MaxX 10, other MinX 10)
        // count as overlapping.
        return MinX <= other.MaxX &&
               MaxX >= other.MinX &&
               MinZ <= other.MaxZ &&
               MaxZ >= other.MinZ;
    }
}
