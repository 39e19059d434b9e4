/*
 * Builds a frozen package recovery from product, dead-drop and packaging candidates. TryFreeze
 * first validates every input, then keeps the highest-priced discovered product and asks
 * Release1DeadDropSelection for a distinct pickup and handoff pair. It copies the chosen values
 * into new records and validates the finished recovery. The status tells which step failed, and
 * any ArgumentException thrown along the way becomes InvalidInput instead of escaping. The
 * recovery's flags move in a fixed order, Staged then Custody then RemovalConfirmed, and Validate
 * rejects any later flag set without the earlier one.
 */
namespace OrganizedCrime.Model;

/// <summary>
/// A drop's id must not be blank, and its coordinates must be finite. An empty name passes; only
/// null is rejected.
/// </summary>
public sealed record Chapter3RecoveryDrop(
    string Guid,
    string Name,
    double X,
    double Y,
    double Z)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Guid))
            throw new ArgumentException("Chapter 3 recovery drop id was invalid.", nameof(Guid));
        if (Name is null)
            throw new ArgumentException("Chapter 3 recovery drop name was missing.", nameof(Name));
        if (!double.IsFinite(X) || !double.IsFinite(Y) || !double.IsFinite(Z))
            throw new ArgumentException("Chapter 3 recovery drop position was invalid.", nameof(X));
    }
}

public sealed record Chapter3PackageRecovery(
    Chapter3RecoveryDrop Pickup,
    Chapter3RecoveryDrop Handoff,
    string ProductId,
    string ProductName,
    string PackagingId,
    string PackagingName,
    int BrickCount,
    int StagedSlotIndex = -1,
    bool Staged = false,
    bool Custody = false,
    bool RemovalConfirmed = false)
{
    public void Validate()
    {
        if (Pickup is null)
            throw new ArgumentException("Chapter 3 recovery pickup was missing.", nameof(Pickup));
        if (Handoff is null)
            throw new ArgumentException("Chapter 3 recovery handoff was missing.", nameof(Handoff));
        Pickup.Validate();
        Handoff.Validate();
        // Pickup and handoff must be different drops, compared by exact ordinal id, so ids that
        // differ only in case still count as distinct.
        if (string.Equals(Pickup.Guid, Handoff.Guid, StringComparison.Ordinal))
            throw new ArgumentException("Chapter 3 recovery drops were not distinct.", nameof(Handoff));
        if (string.IsNullOrWhiteSpace(ProductId))
            throw new ArgumentException("Chapter 3 recovery product id was invalid.", nameof(ProductId));
        if (ProductName is null)
            throw new ArgumentException("Chapter 3 recovery product name was missing.", nameof(ProductName));
        if (string.IsNullOrWhiteSpace(PackagingId))
            throw new ArgumentException("Chapter 3 recovery packaging id was invalid.", nameof(PackagingId));
        if (PackagingName is null)
            throw new ArgumentException("Chapter 3 recovery packaging name was missing.", nameof(PackagingName));
        if (BrickCount < 1)
            throw new ArgumentException("Chapter 3 recovery brick count was invalid.", nameof(BrickCount));
        // The accepted range starts at -1, the default. Validate does not tie the slot value to
        // the Staged flag.
        if (StagedSlotIndex < -1)
            throw new ArgumentException("Chapter 3 recovery staged slot was invalid.", nameof(StagedSlotIndex));
        if (Custody && !Staged)
            throw new ArgumentException("Chapter 3 recovery cannot be in custody before it is staged.", nameof(Custody));
        if (RemovalConfirmed && !Custody)
            throw new ArgumentException("Chapter 3 recovery cannot confirm a removal before custody.", nameof(RemovalConfirmed));
    }
}

public static class Chapter3PackageRecoveryFreeze
{
    public static bool TryFreeze(
        IReadOnlyList<Release1SmallCourtesyProductCandidate> products,
        IReadOnlyList<Release1SmallCourtesyDropCandidate> drops,
        Release1SmallCourtesyPackagingCandidate packaging,
        string correlationId,
        int brickCount,
        out Chapter3PackageRecovery? recovery,
        out Chapter3PackageRecoveryFreezeStatus status)
    {
        // Both out values are set before any early return, so every failure path reports a null
        // recovery with a status.
        recovery = null;
        status = Chapter3PackageRecoveryFreezeStatus.InvalidInput;
        // Null lists, null packaging or a brick count below one are rejected here without
        // throwing.
        if (products is null || drops is null || packaging is null || brickCount < 1)
            return false;
        try
        {
            // A null element throws an ArgumentException, which the catch below turns into
            // InvalidInput.
            foreach (Release1SmallCourtesyProductCandidate productCandidate in products)
                (productCandidate ?? throw new ArgumentException("Product candidates cannot be null.")).Validate();
            foreach (Release1SmallCourtesyDropCandidate drop in drops)
                (drop ?? throw new ArgumentException("Drop candidates cannot be null.")).Validate();
            packaging.Validate();
            // Undiscovered products are ignored even when they cost more. Among discovered ones,
            // prices 80 and 50 pick the 80. On a price tie, the ordinally smaller ProductId wins,
            // so "a1" beats "b2".
            Release1SmallCourtesyProductCandidate? product = products
                .Where(candidate => candidate.IsDiscovered)
                .OrderByDescending(candidate => candidate.AskingPrice)
                .ThenBy(candidate => candidate.ProductId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (product is null)
            {
                status = Chapter3PackageRecoveryFreezeStatus.NoDiscoveredProduct;
                return false;
            }
            // A false result and a null pickup or handoff are both reported as
            // NoEmptyDeadDropPair.
            if (!Release1DeadDropSelection.TryChoosePair(
                    drops, correlationId, out Release1SmallCourtesyDropCandidate? pickup,
                    out Release1SmallCourtesyDropCandidate? handoff)
                || pickup is null || handoff is null)
            {
                status = Chapter3PackageRecoveryFreezeStatus.NoEmptyDeadDropPair;
                return false;
            }
            // Staging, custody and removal keep their defaults (false, with slot -1), so a fresh
            // recovery always passes the ordering checks.
            recovery = new Chapter3PackageRecovery(
                new Chapter3RecoveryDrop(pickup.Guid, pickup.Name, pickup.X, pickup.Y, pickup.Z),
                new Chapter3RecoveryDrop(handoff.Guid, handoff.Name, handoff.X, handoff.Y, handoff.Z),
                product.ProductId,
                product.ProductName,
                packaging.PackagingId,
                packaging.PackagingName,
                brickCount);
            // A failure here, such as a pickup and handoff that share an id, throws into the catch
            // below.
            recovery.Validate();
            status = Chapter3PackageRecoveryFreezeStatus.Frozen;
            return true;
        }
        catch (ArgumentException)
        {
            recovery = null;
            status = Chapter3PackageRecoveryFreezeStatus.InvalidInput;
            return false;
        }
    }
}
