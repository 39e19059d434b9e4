/*
 * Describes one dead-drop delivery: where the drop is, which product and packaging it holds, how
 * many bricks, and whether removal was confirmed. Validate checks these fields in order and throws
 * ArgumentException at the first one that fails.
 */
using System;

namespace OrganizedCrime.Model;

public sealed record Chapter3DeadDropDelivery(
    string DropGuid,
    string DropName,
    double DropX,
    double DropY,
    double DropZ,
    string ProductId,
    string ProductName,
    string PackagingId,
    string PackagingName,
    int BrickCount,
    bool RemovalConfirmed = false)
{
    public void Validate()
    {
        // Ids must be non-blank, while the names below need only be non-null, so an empty name
        // passes.
        if (string.IsNullOrWhiteSpace(DropGuid))
            throw new ArgumentException(
                "Chapter 3 delivery drop id was invalid.",
                nameof(DropGuid));
        if (DropName is null)
            throw new ArgumentException(
                "Chapter 3 delivery drop name was missing.",
                nameof(DropName));
        // NaN and infinities are rejected; the exception names DropX even when Y or Z is the bad
        // coordinate.
        if (!double.IsFinite(DropX) ||
            !double.IsFinite(DropY) ||
            !double.IsFinite(DropZ))
        {
            throw new ArgumentException(
                "Chapter 3 delivery drop position was invalid.",
                nameof(DropX));
        }
        if (string.IsNullOrWhiteSpace(ProductId))
            throw new ArgumentException(
                "Chapter 3 delivery product id was invalid.",
                nameof(ProductId));
        if (ProductName is null)
            throw new ArgumentException(
                "Chapter 3 delivery product name was missing.",
                nameof(ProductName));
        if (string.IsNullOrWhiteSpace(PackagingId))
            throw new ArgumentException(
                "Chapter 3 delivery packaging id was invalid.",
                nameof(PackagingId));
        if (PackagingName is null)
            throw new ArgumentException(
                "Chapter 3 delivery packaging name was missing.",
                nameof(PackagingName));
        // At least one brick is required; RemovalConfirmed is never checked here and defaults to
        // false.
        if (BrickCount < 1)
            throw new ArgumentException(
                "Chapter 3 delivery brick count was invalid.",
                nameof(BrickCount));
    }
}
