using System;

namespace OrganizedCrime.Model;

/// <summary>
/// Plain world point for the raid geometry, declared here so it keeps zero
/// game references.
/// </summary>
internal readonly record struct Chapter3RaidPoint(double X, double Y, double Z)
{
    /// <summary>
    /// Each coordinate must be finite and within 10000 of the origin on every axis.
    /// </summary>
    internal bool Valid =>
        double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z)
        && Math.Abs(X) <= 10000d
        && Math.Abs(Y) <= 10000d
        && Math.Abs(Z) <= 10000d;

    internal double Distance(Chapter3RaidPoint p) =>
        Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
}

/// <summary>
/// Axis-aligned box given by its minimum and maximum corners.
/// </summary>
internal readonly record struct Chapter3RaidBounds(Chapter3RaidPoint Min, Chapter3RaidPoint Max)
{
    /// <summary>
    /// Every side must have positive length and none may exceed 1000, so a flat or inverted box is
    /// invalid.
    /// </summary>
    internal bool Valid => Min.Valid && Max.Valid && Max.X > Min.X && Max.Y > Min.Y && Max.Z > Min.Z
        && Max.X - Min.X <= 1000d
        && Max.Y - Min.Y <= 1000d
        && Max.Z - Min.Z <= 1000d;

    /// <summary>
    /// Edges count as inside; an invalid box or point never contains anything.
    /// </summary>
    internal bool Contains(Chapter3RaidPoint p) =>
        Valid && p.Valid
        && p.X >= Min.X && p.X <= Max.X
        && p.Y >= Min.Y && p.Y <= Max.Y
        && p.Z >= Min.Z && p.Z <= Max.Z;

    /// <summary>
    /// Horizontally mid-bounds, but at the floor of the bounds.
    /// </summary>
    internal Chapter3RaidPoint GroundCenter =>
        new((Min.X + Max.X) / 2.0, Min.Y, (Min.Z + Max.Z) / 2.0);

    /// <summary>
    /// Horizontal outside-only distance: zero inside or level with the bounds.
    /// </summary>
    internal double HorizontalDistance(Chapter3RaidPoint p)
    {
        // The larger gap is positive only on the side the point lies beyond, e.g. Min.X 0, Max.X
        // 10, p.X 13 gives dx 3.
        var dx = Math.Max(0, Math.Max(Min.X - p.X, p.X - Max.X));
        var dz = Math.Max(0, Math.Max(Min.Z - p.Z, p.Z - Max.Z));
        // Y is ignored, so a point directly above or below the box still measures zero.
        return Math.Sqrt(dx * dx + dz * dz);
    }
}

/// <summary>
/// An entrance with its provenance.
/// </summary>
internal sealed record Chapter3RaidEntrance(Chapter3RaidPoint Point, Chapter3RaidEntranceSource Source);
