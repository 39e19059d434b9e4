/*
 * Builds a single short-notice assignment from candidate product and drop lists. Every candidate
 * is validated first. The highest-priced discovered product is chosen, and picking the drop is
 * handed to Release1DeadDropSelection.TryChooseSingle with the authorization correlation ID.
 * Failures come back as a false result plus a status value, never as a thrown ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

/// <summary>
/// Chooses one discovered product and one courtesy drop for a Release 1 Booth
/// short-notice attempt.
/// </summary>
public static class Release1ShortNoticeAssignmentSelector
{
    /// <summary>
    /// Selects the discovered product with the highest asking price, ties broken by the
    /// ordinally lowest product ID, and the single drop chosen for
    /// <paramref name="authorizationCorrelationId"/>. Recovery assignments carry no deadline.
    /// </summary>
    public static bool TrySelect(
        IReadOnlyList<Release1SmallCourtesyProductCandidate> products,
        IReadOnlyList<Release1SmallCourtesyDropCandidate> drops,
        Release1ShortNoticeAssignmentMode mode,
        int attempt,
        string authorizationCorrelationId,
        string packagingId,
        string packagingName,
        Release1ShortNoticeValueConvention valueConvention,
        out Release1ShortNoticeAssignment? assignment,
        out Release1ShortNoticeSelectionStatus status)
    {
        // Null lists are turned away here, outside the try, before anything is enumerated.
        if (products == null || drops == null)
        {
            assignment = null;
            status = Release1ShortNoticeSelectionStatus.InvalidInput;
            return false;
        }

        // An ArgumentException from a null element or from any Validate call is caught below and
        // reported as InvalidInput; other exception types are not caught.
        try
        {
            // Both lists are validated in full, undiscovered products included, so one bad entry
            // fails the whole selection even if it would never be chosen.
            foreach (Release1SmallCourtesyProductCandidate? candidate in products)
            {
                (candidate ?? throw new ArgumentException("Product candidates cannot be null.")).Validate();
            }

            foreach (Release1SmallCourtesyDropCandidate? candidate in drops)
            {
                (candidate ?? throw new ArgumentException("Drop candidates cannot be null.")).Validate();
            }

            // Example: A (discovered, 40, ID "b"), B (discovered, 40, ID "a") and C (undiscovered,
            // 55). C is filtered out, and the tie at 40 goes to B because "a" sorts before "b"
            // ordinally.
            Release1SmallCourtesyProductCandidate? product = products
                .Where(candidate => candidate.IsDiscovered)
                .OrderByDescending(candidate => candidate.AskingPrice)
                .ThenBy(candidate => candidate.ProductId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (product == null)
            {
                assignment = null;
                status = Release1ShortNoticeSelectionStatus.NoDiscoveredProduct;
                return false;
            }

            // Which drop is returned depends on the correlation ID passed through.
            if (!Release1DeadDropSelection.TryChooseSingle(
                    drops,
                    authorizationCorrelationId,
                    out Release1SmallCourtesyDropCandidate? drop))
            {
                assignment = null;
                status = Release1ShortNoticeSelectionStatus.NoEmptyDeadDrop;
                return false;
            }

            // Quantity comes from QuantityFor(mode). Only Recovery gets a null deadline; every
            // other mode gets 720.
            assignment = new Release1ShortNoticeAssignment(
                "release1.short-notice",
                attempt,
                mode,
                authorizationCorrelationId,
                product.ProductId,
                product.ProductName,
                packagingId,
                packagingName,
                Release1ShortNoticeAssignment.QuantityFor(mode),
                drop.Guid,
                drop.Name,
                drop.Description,
                drop.X,
                drop.Y,
                drop.Z,
                mode == Release1ShortNoticeAssignmentMode.Recovery ? null : (double?)720d,
                1.75,
                valueConvention);
            // Both out parameters are set on every return path, including the catch.
            status = Release1ShortNoticeSelectionStatus.Selected;
            return true;
        }
        catch (ArgumentException)
        {
            assignment = null;
            status = Release1ShortNoticeSelectionStatus.InvalidInput;
            return false;
        }
    }
}
