/*
 * Builds an assignment from one discovered product and a pair of dead drops, and reports why
 * selection failed when it does. Candidates are checked first: a null entry or any
 * ArgumentException raised inside the try ends with InvalidInput and no assignment. The product
 * chosen is the discovered candidate with the highest asking price. Choosing the drops is left to
 * Release1DeadDropSelection.TryChoosePair.
 */
using System;
using System.Linq;
namespace OrganizedCrime.Model
{
    public static class Release1RoomWithNoNameAssignmentSelector
    {
        public static bool TrySelect(System.Collections.Generic.IReadOnlyList<Release1SmallCourtesyProductCandidate> products, System.Collections.Generic.IReadOnlyList<Release1SmallCourtesyDropCandidate> drops, Release1RoomWithNoNameAssignmentMode mode, int attempt, string authorizationCorrelationId, string packagingId, string packagingName, out Release1RoomWithNoNameAssignment? assignment, out Release1RoomWithNoNameSelectionStatus status)
        {
            // Outputs are set before any check, so every early return leaves assignment null
            // unless status is changed below.
            assignment = null; status = Release1RoomWithNoNameSelectionStatus.InvalidInput;
            if (products == null || drops == null) return false;
            try
            {
                foreach (var p in products) (p ?? throw new ArgumentException("Product candidates cannot be null.")).Validate();
                foreach (var d in drops) (d ?? throw new ArgumentException("Drop candidates cannot be null.")).Validate();
                // Ties on price go to the ordinally smaller ProductId: A and B both at 20 yields
                // A. Undiscovered candidates never win, however high their price.
                var product = products.Where(candidate => candidate.IsDiscovered).OrderByDescending(candidate => candidate.AskingPrice).ThenBy(candidate => candidate.ProductId, StringComparer.Ordinal).FirstOrDefault();
                if (product == null) { status = Release1RoomWithNoNameSelectionStatus.NoDiscoveredProduct; return false; }
                // The first drop returned fills the legacy fields and the second fills the
                // syndicate fields.
                if (!Release1DeadDropSelection.TryChoosePair(drops, authorizationCorrelationId, out var legacy, out var syndicate)) { status = Release1RoomWithNoNameSelectionStatus.InsufficientEmptyDeadDrops; return false; }
                assignment = new Release1RoomWithNoNameAssignment("release1.room-with-no-name", attempt, mode, authorizationCorrelationId, product.ProductId, product.ProductName, packagingId, packagingName, 1, legacy.Guid, legacy.Name, legacy.Description, legacy.X, legacy.Y, legacy.Z, syndicate.Guid, syndicate.Name, syndicate.Description, syndicate.X, syndicate.Y, syndicate.Z, "syndicate-hq", 9, 1440, 1.5);
                status = Release1RoomWithNoNameSelectionStatus.Selected; return true;
            }
            catch (ArgumentException) { assignment = null; status = Release1RoomWithNoNameSelectionStatus.InvalidInput; return false; }
        }
    }
}
