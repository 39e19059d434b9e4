using System.Collections.Generic;

namespace OrganizedCrime.Model;

/// <summary>
/// One box of the HQ pocket, centred on its position and relative to the interior root, so the
/// top face of a primitive is Position.Y + Scale.Y / 2.
/// </summary>
public sealed record SyndicateHqInteriorPrimitive(
    string Name,
    SyndicateHqVector3 Position,
    SyndicateHqVector3 Scale,
    SyndicateHqMaterialRole Role);

/// <summary>
/// The HQ pocket: a closed 14 x 10 m room built far below the map, so nothing of the city is seen
/// or reached from inside. Everything is root-local; the floor top is at Y 0, which is where the
/// closets and Arthur's spot stand.
/// </summary>
public static class SyndicateHqInteriorDefinition
{
    public const string RootName = "OC_SyndicateHQ_Interior";

    public const float HalfWidth = 7f;
    public const float HalfDepth = 5f;
    public const float CeilingY = 4.5f;
    private const float Wall = 0.2f;

    /// <summary>
    /// Where the pocket is built in the world.
    /// </summary>
    public static readonly SyndicateHqVector3 RootPosition = new(0f, -80f, 0f);

    /// <summary>
    /// Where the player lands on entry, just inside the exit door, facing into the room.
    /// </summary>
    public static readonly SyndicateHqVector3 EntrySpawnLocal = new(0f, 0.1f, 3.6f);

    /// <summary>
    /// The inside of the exit door; the exit prompt shows while the player stands within
    /// ExitPromptRange of it.
    /// </summary>
    public static readonly SyndicateHqVector3 ExitDoorLocal = new(0f, 1.1f, 4.85f);

    public const float ExitPromptRange = 1.8f;

    public static IEnumerable<SyndicateHqInteriorPrimitive> Primitives { get; } = new[]
    {
        new SyndicateHqInteriorPrimitive("Floor", new(0f, -Wall / 2f, 0f), new(2f * HalfWidth, Wall, 2f * HalfDepth), SyndicateHqMaterialRole.Floor),
        new SyndicateHqInteriorPrimitive("Ceiling", new(0f, CeilingY + Wall / 2f, 0f), new(2f * HalfWidth, Wall, 2f * HalfDepth), SyndicateHqMaterialRole.Ceiling),
        new SyndicateHqInteriorPrimitive("WallNorth", new(0f, CeilingY / 2f, HalfDepth + Wall / 2f), new(2f * HalfWidth, CeilingY, Wall), SyndicateHqMaterialRole.Brick),
        new SyndicateHqInteriorPrimitive("WallSouth", new(0f, CeilingY / 2f, -HalfDepth - Wall / 2f), new(2f * HalfWidth, CeilingY, Wall), SyndicateHqMaterialRole.Brick),
        new SyndicateHqInteriorPrimitive("WallEast", new(HalfWidth + Wall / 2f, CeilingY / 2f, 0f), new(Wall, CeilingY, 2f * HalfDepth), SyndicateHqMaterialRole.Brick),
        new SyndicateHqInteriorPrimitive("WallWest", new(-HalfWidth - Wall / 2f, CeilingY / 2f, 0f), new(Wall, CeilingY, 2f * HalfDepth), SyndicateHqMaterialRole.Brick),
        new SyndicateHqInteriorPrimitive("ExitDoor", new(0f, 1.1f, HalfDepth - 0.05f), new(1.2f, 2.2f, 0.1f), SyndicateHqMaterialRole.Wood),
        new SyndicateHqInteriorPrimitive("Table", new(-2.9f, 0.4f, 1.6f), new(2.4f, 0.8f, 1.1f), SyndicateHqMaterialRole.Wood),
        new SyndicateHqInteriorPrimitive("Counter", new(-6.4f, 0.5f, 2.5f), new(1f, 1f, 3f), SyndicateHqMaterialRole.Metal),
        new SyndicateHqInteriorPrimitive("Rug", new(-2.9f, 0.01f, 1.6f), new(4f, 0.02f, 3f), SyndicateHqMaterialRole.Accent),
    };
}
