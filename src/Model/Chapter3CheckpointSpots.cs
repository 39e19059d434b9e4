/*
 * Holds a fixed table of named checkpoint spots with positions and facing.
 */
using System.Collections.Generic;

namespace OrganizedCrime.Model;

public sealed record Chapter3CheckpointSpot(
    string Label,
    float X,
    float Y,
    float Z,
    float YawDegrees);

public static class Chapter3CheckpointSpots
{
    /// <summary>
    /// Five spots, each a label, an X/Y/Z position and a yaw in degrees; the planner's ActiveSet
    /// ranks spots by X and Z only, ignoring Y and yaw.
    /// </summary>
    public static IReadOnlyList<Chapter3CheckpointSpot> Baked { get; } = new[]
    {
        new Chapter3CheckpointSpot(
            "outside-bungalow", -154.36f, -2.25f, 102.05f, 1.87f),
        new Chapter3CheckpointSpot(
            "outside-storage-unit", -18.29f, 1.75f, 81.79f, -174.57f),
        new Chapter3CheckpointSpot(
            "outside-barn", 115.56f, 1.75f, 10.79f, 88.24f),
        new Chapter3CheckpointSpot(
            "outside-manor", 125.69f, 5.75f, -104.89f, 91.21f),
        new Chapter3CheckpointSpot(
            "outside-hq", -38.57f, -2.25f, 148.59f, 2.03f),
    };
}
