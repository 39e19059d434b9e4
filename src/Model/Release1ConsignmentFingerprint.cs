namespace OrganizedCrime.Model;

/// <summary>
/// What a consignment is: the product, its packaging and how many packages. Matches asks for the
/// exact stack; MatchesIdentity ignores the quantity, for counting a stack that is short or split.
/// </summary>
public sealed record Release1ConsignmentFingerprint(string ProductId, string PackagingId, int Quantity)
{
    public bool Matches(Release1SmallCourtesySlotSnapshot slot)
        => MatchesIdentity(slot) && slot.Quantity == Quantity;

    /// <summary>
    /// Only packaged stock counts; loose product of the same id is not the consignment.
    /// </summary>
    public bool MatchesIdentity(Release1SmallCourtesySlotSnapshot slot)
        => slot is not null
            && slot.Quantity > 0
            && slot.IsPackaged
            && string.Equals(slot.ProductId, ProductId, StringComparison.Ordinal)
            && string.Equals(slot.PackagingId, PackagingId, StringComparison.Ordinal);
}
