/*
 * Moves a barrier spot so the midpoint of its two halves lands on the root. Returns the corrected
 * X/Z and how far that point lies from the root.
 */
using System;

namespace OrganizedCrime.Model;

public sealed record OcBarrierCorrection(float CorrectedX, float CorrectedZ, float LateralMetres);

public static class Chapter3CheckpointPlacement
{
    /// Shifts the spot by the offset between the root and the midpoint of the two halves.
    public static OcBarrierCorrection CorrectBarrierMidpoint(
        float spotX, float spotZ, float rootX, float rootZ,
        float half1X, float half1Z, float half2X, float half2Z)
    {
        float[] values = { spotX, spotZ, rootX, rootZ, half1X, half1Z, half2X, half2Z };
        // Any NaN or infinite input falls back to the root with a zero offset.
        foreach (var v in values)
            if (float.IsNaN(v) || float.IsInfinity(v))
                return new OcBarrierCorrection(rootX, rootZ, 0f);
        float midX = (half1X + half2X) / 2f, midZ = (half1Z + half2Z) / 2f;
        float correctedX = spotX + (rootX - midX);
        float correctedZ = spotZ + (rootZ - midZ);
        // Since correctedX − rootX equals spotX − midX, this distance is the spot's offset from
        // the midpoint: a spot at (3,4) with the midpoint at (0,0) gives 5.
        float dx = correctedX - rootX, dz = correctedZ - rootZ;
        return new OcBarrierCorrection(correctedX, correctedZ, MathF.Sqrt(dx * dx + dz * dz));
    }
}
