/*
 * Validates a set of rectangular light-bar lamps and wraps it in a definition. TryCreate copies
 * the input, checks each lamp with IsValidLamp, then rejects the set if any pair Overlaps. Both
 * checks use GetHalfExtents to turn a lamp's yaw into an X/Z footprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

public sealed record FishWarehouseLightingLamp(float X, float Z, float HeightY, int Yaw, float Intensity, float Range);

public sealed class FishWarehouseLightingDefinition
{
    public const float BarLength = 2f;
    public const float BarWidth = 0.5f;
    public const float DefaultHeight = 4.5f;
    public const float DefaultIntensity = 2f;
    public const float DefaultRange = 7f;
    public const float MinTuningHeight = 3f;
    public static float MaxTuningHeight => 5.5f;
    public const float HeightStep = 0.25f;
    public const float SnapStep = 0.25f;
    public const float MinIntensity = 0.25f;
    public const float MaxIntensity = 6f;
    public const float IntensityStep = 0.25f;
    private const float BoundaryEpsilon = 0.0001f;
    /// <summary>
    /// Four yaw-0 bars placed symmetrically at X ±5.75 and Z ±3.45. They are built through the
    /// private constructor, so TryCreate's checks are not run on them.
    /// </summary>
    public static FishWarehouseLightingDefinition Default { get; } = new(new FishWarehouseLightingLamp[]
    {
        new(-5.75f, -3.45f, DefaultHeight, 0, DefaultIntensity, DefaultRange),
        new(-5.75f, 3.45f, DefaultHeight, 0, DefaultIntensity, DefaultRange),
        new(5.75f, -3.45f, DefaultHeight, 0, DefaultIntensity, DefaultRange),
        new(5.75f, 3.45f, DefaultHeight, 0, DefaultIntensity, DefaultRange)
    });

    private FishWarehouseLightingDefinition(IReadOnlyList<FishWarehouseLightingLamp> lamps)
    {
        Lamps = lamps;
    }

    public IReadOnlyList<FishWarehouseLightingLamp> Lamps { get; }

    public static bool TryCreate(
        IEnumerable<FishWarehouseLightingLamp>? lamps,
        out FishWarehouseLightingDefinition? definition)
    {
        definition = null;
        if (lamps == null)
            return false;

        // Enumerates the input once, so validation and the stored list see the same lamps and
        // later changes to the caller's collection do not reach the definition.
        var copy = lamps.ToList();
        // An empty set is rejected along with any invalid lamp.
        if (copy.Count == 0 || copy.Any(lamp => !IsValidLamp(lamp)))
            return false;

        // Compares every unordered pair once; a single overlap fails the whole set.
        for (var left = 0; left < copy.Count; left++)
            for (var right = left + 1; right < copy.Count; right++)
                if (Overlaps(copy[left], copy[right]))
                    return false;

        definition = new FishWarehouseLightingDefinition(copy.AsReadOnly());
        return true;
    }

    private static bool IsValidLamp(FishWarehouseLightingLamp lamp)
    {
        if (!float.IsFinite(lamp.X) || !float.IsFinite(lamp.Z) || !float.IsFinite(lamp.HeightY)
            || !float.IsFinite(lamp.Intensity) || !float.IsFinite(lamp.Range))
            return false;

        // Yaw must be exactly 0 or 90, the two cases GetHalfExtents handles.
        if (lamp.Yaw != 0 && lamp.Yaw != 90)
            return false;

        if (lamp.Intensity <= 0f || lamp.Range <= 0f)
            return false;

        // Only an upper limit is enforced here, and a lamp at exactly 5.5 is accepted.
        if (lamp.HeightY > MaxTuningHeight)
            return false;

        GetHalfExtents(lamp.Yaw, out var halfX, out var halfZ);
        // The whole footprint, not just the centre, must stay within ±MaxX and ±MaxZ plus a small
        // tolerance; a yaw-0 lamp at X 5.75 reaches X 6.75.
        return lamp.X - halfX >= -(FishWarehousePropertyBoundsDefinition.MaxX + BoundaryEpsilon)
            && lamp.X + halfX <= FishWarehousePropertyBoundsDefinition.MaxX + BoundaryEpsilon
            && lamp.Z - halfZ >= -(FishWarehousePropertyBoundsDefinition.MaxZ + BoundaryEpsilon)
            && lamp.Z + halfZ <= FishWarehousePropertyBoundsDefinition.MaxZ + BoundaryEpsilon;
    }

    private static bool Overlaps(FishWarehouseLightingLamp left, FishWarehouseLightingLamp right)
    {
        GetHalfExtents(left.Yaw, out var leftHalfX, out var leftHalfZ);
        GetHalfExtents(right.Yaw, out var rightHalfX, out var rightHalfZ);
        // The strict comparison lets bars touch edge to edge: two yaw-0 lamps on the same Z
        // exactly 2 apart in X give 2 < 2, which is false.
        return MathF.Abs(left.X - right.X) < leftHalfX + rightHalfX
            && MathF.Abs(left.Z - right.Z) < leftHalfZ + rightHalfZ;
    }

    private static void GetHalfExtents(int yaw, out float halfX, out float halfZ)
    {
        // Yaw 90 turns the bar so its length runs along Z, giving half-extents of 0.25 in X and 1
        // in Z.
        if (yaw == 90)
        {
            halfX = BarWidth * 0.5f;
            halfZ = BarLength * 0.5f;
            return;
        }

        halfX = BarLength * 0.5f;
        halfZ = BarWidth * 0.5f;
    }
}
