/*
 * Rectangle on a plane at a fixed coordinate, spanning horizontal and vertical ranges.
 */
namespace OrganizedCrime.Model;

public sealed record FishWarehouseClosurePiece(
    string SemanticId, FishWarehouseClosurePlane Plane, float PlaneCoordinate,
    float HorizontalMinimum, float HorizontalMaximum, float VerticalMinimum, float VerticalMaximum, bool DoubleSided)
{
    public float Width => HorizontalMaximum - HorizontalMinimum;
    public float Height => VerticalMaximum - VerticalMinimum;
    /// <summary>
    /// Inverted or sub-0.001 spans count as no area.
    /// </summary>
    public bool HasArea => Width > 0.001f && Height > 0.001f;
}
