namespace OrganizedCrime.Model;

/// <summary>
/// One product the world offers for a courtesy job. Selectors pick the priciest discovered one, so
/// only the asking price and the discovered flag take part in the choice.
/// </summary>
public sealed record Release1SmallCourtesyProductCandidate(
    string ProductId,
    string ProductName,
    double AskingPrice,
    bool IsDiscovered)
{
    /// <summary>
    /// Throws ArgumentException, which every selector turns into InvalidInput.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ProductId) || string.IsNullOrWhiteSpace(ProductName))
            throw new ArgumentException("Product candidate had no id or name.");
        if (!double.IsFinite(AskingPrice) || AskingPrice < 0d)
            throw new ArgumentException("Product candidate had an invalid asking price.");
    }
}

/// <summary>
/// One dead drop as the world reads it. IsEmpty matters because a job only ever freezes drops that
/// hold nothing, so the player's delivery is the only stock there.
/// </summary>
public sealed record Release1SmallCourtesyDropCandidate(
    string Guid,
    string Name,
    string Description,
    double X,
    double Y,
    double Z,
    bool IsEmpty)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Guid) || string.IsNullOrWhiteSpace(Name))
            throw new ArgumentException("Drop candidate had no guid or name.");
        if (Description is null)
            throw new ArgumentException("Drop candidate had no description.");
        if (!double.IsFinite(X) || !double.IsFinite(Y) || !double.IsFinite(Z))
            throw new ArgumentException("Drop candidate position was not finite.");
    }
}

/// <summary>
/// The packaging a job asks for (for Chapter 3, the brick).
/// </summary>
public sealed record Release1SmallCourtesyPackagingCandidate(
    string PackagingId,
    string PackagingName)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(PackagingId) || string.IsNullOrWhiteSpace(PackagingName))
            throw new ArgumentException("Packaging candidate had no id or name.");
    }
}

/// <summary>
/// One storage slot as read from a drop, closet or locker. An empty slot has quantity 0 and no
/// product; cash reads as the product id "cash". MonetaryValue is the price of one unit of a
/// product held in an HQ closet (0 otherwise), which the HQ raid fingerprint keys on.
/// </summary>
public sealed record Release1SmallCourtesySlotSnapshot(
    int SlotIndex,
    string? ProductId,
    string? PackagingId,
    int Quantity,
    bool IsPackaged,
    float MonetaryValue = 0f)
{
    public void Validate()
    {
        if (SlotIndex < 0 || Quantity < 0)
            throw new ArgumentException("Slot snapshot had a negative index or quantity.");
        if (Quantity > 0 && string.IsNullOrWhiteSpace(ProductId))
            throw new ArgumentException("An occupied slot snapshot had no product.");
        if (IsPackaged && string.IsNullOrWhiteSpace(PackagingId))
            throw new ArgumentException("A packaged slot snapshot had no packaging.");
    }
}
