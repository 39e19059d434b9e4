namespace OrganizedCrime.Model;

/// <summary>
/// The packaging a world read asks for by kind rather than by item id, so callers do not depend on
/// the game's packaging ids.
/// </summary>
public enum Release1SmallCourtesyPackageKind
{
    Brick
}
