using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

/// <summary>
/// Where the garage panel's opening lies in the front wall, in property-local metres: the wall's
/// Z, the opening's X span, and its sill and head heights.
/// </summary>
public sealed record FishWarehouseGarageOpeningProjection(float WallZ, float MinX, float MaxX, float SillY, float HeadY);

/// <summary>
/// The box a player passes through when crossing the garage opening, property-local.
/// </summary>
public sealed record FishWarehouseTransitionPrism(FishWarehousePoint Min, FishWarehousePoint Max);

/// <summary>
/// Closes the front wall around the garage panel: the building's rough opening is wider and
/// taller than the panel, so brick jambs fill the gaps left and right of it and the header above.
/// </summary>
public static class FishWarehouseInteriorClosureDefinition
{
    public const float RoughOpeningMinX = -4.6f;
    public const float RoughOpeningMaxX = 4.6f;
    public const float RoughOpeningTopY = 5.0f;

    /// <summary>
    /// The garage panel's opening in the front wall.
    /// </summary>
    public static FishWarehouseGarageOpeningProjection GarageOpening { get; } =
        new(FishWarehousePropertyBoundsDefinition.MaxZ, -3.5f, 3.5f, 0.0f, 4.2f);

    /// <summary>
    /// The left and right jambs and the header between the panel's opening and the rough opening;
    /// a piece with no area (the panel already reaches that edge) is left out.
    /// </summary>
    public static IReadOnlyList<FishWarehouseClosurePiece> PlanGarageJambs(FishWarehouseGarageOpeningProjection projection)
    {
        var z = projection.WallZ;
        return new[]
        {
            new FishWarehouseClosurePiece("garage-jamb-left", FishWarehouseClosurePlane.WallZ, z,
                RoughOpeningMinX, projection.MinX, projection.SillY, RoughOpeningTopY, true),
            new FishWarehouseClosurePiece("garage-jamb-right", FishWarehouseClosurePlane.WallZ, z,
                projection.MaxX, RoughOpeningMaxX, projection.SillY, RoughOpeningTopY, true),
            new FishWarehouseClosurePiece("garage-jamb-header", FishWarehouseClosurePlane.WallZ, z,
                projection.MinX, projection.MaxX, projection.HeadY, RoughOpeningTopY, true),
        }.Where(piece => piece.HasArea).ToArray();
    }
}
