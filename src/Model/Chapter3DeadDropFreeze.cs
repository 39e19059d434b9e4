/*
 * Freezes a dead-drop delivery order from candidate products, drops and packaging, and reports the
 * outcome as a bool plus a status naming the failure. TryFreezeNamed takes a caller-supplied
 * product id and name, while TryFreeze picks the product from the candidates itself. Both then
 * validate every candidate and choose one drop through Release1DeadDropSelection using the
 * correlation id. They then assemble the delivery and validate it. Any ArgumentException thrown
 * along the way becomes an InvalidInput status with no delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model
{
    public static class Chapter3DeadDropFreeze
    {
        public static bool TryFreezeNamed(
            string productId,
            string productName,
            IReadOnlyList<Release1SmallCourtesyDropCandidate> drops,
            Release1SmallCourtesyPackagingCandidate packaging,
            string? correlationId,
            int brickCount,
            out Chapter3DeadDropDelivery? delivery,
            out Chapter3DeadDropFreezeStatus status)
        {
            // Both outs are set up front, so every early return leaves a null delivery and
            // InvalidInput, the status used for plain argument failures.
            delivery = null;
            status = Chapter3DeadDropFreezeStatus.InvalidInput;

            // A brick count below one is rejected here, so the delivery is only ever built with at
            // least one brick.
            if (string.IsNullOrWhiteSpace(productId) ||
                string.IsNullOrWhiteSpace(productName) ||
                drops is null ||
                packaging is null ||
                brickCount < 1)
            {
                return false;
            }

            try
            {
                // Each drop candidate is validated. A null one throws ArgumentException, so it is
                // reported as InvalidInput rather than escaping as a null reference failure.
                foreach (Release1SmallCourtesyDropCandidate candidate in drops)
                {
                    (candidate ?? throw new ArgumentException(
                        "Drop candidates cannot be null.")).Validate();
                }

                packaging.Validate();

                // Failing to pick a drop, or getting a null drop back, reports NoEmptyDeadDrop
                // instead of InvalidInput.
                if (!Release1DeadDropSelection.TryChooseSingle(
                    drops, correlationId, out Release1SmallCourtesyDropCandidate? drop)
                    || drop is null)
                {
                    status = Chapter3DeadDropFreezeStatus.NoEmptyDeadDrop;
                    return false;
                }

                // The order starts with its removal unconfirmed; Validate then checks the assembled
                // record, and a failure there is caught below like any other bad input.
                delivery = new Chapter3DeadDropDelivery(
                    drop.Guid,
                    drop.Name,
                    drop.X,
                    drop.Y,
                    drop.Z,
                    productId,
                    productName,
                    packaging.PackagingId,
                    packaging.PackagingName,
                    brickCount);
                delivery.Validate();

                status = Chapter3DeadDropFreezeStatus.Frozen;
                return true;
            }
            catch (ArgumentException)
            {
                // Only ArgumentException is caught, and any other exception propagates. The
                // delivery is cleared because it may already hold a record that then failed
                // Validate.
                delivery = null;
                status = Chapter3DeadDropFreezeStatus.InvalidInput;
                return false;
            }
        }

        public static bool TryFreeze(
            IReadOnlyList<Release1SmallCourtesyProductCandidate> products,
            IReadOnlyList<Release1SmallCourtesyDropCandidate> drops,
            Release1SmallCourtesyPackagingCandidate packaging,
            string? correlationId,
            int brickCount,
            out Chapter3DeadDropDelivery? delivery,
            out Chapter3DeadDropFreezeStatus status)
        {
            delivery = null;
            status = Chapter3DeadDropFreezeStatus.InvalidInput;

            // Unlike TryFreezeNamed, there is no product id or name to check here, because the
            // product is chosen from the candidates.
            if (products is null ||
                drops is null ||
                packaging is null ||
                brickCount < 1)
            {
                return false;
            }

            try
            {
                foreach (Release1SmallCourtesyProductCandidate candidate in products)
                {
                    (candidate ?? throw new ArgumentException(
                        "Product candidates cannot be null.")).Validate();
                }

                foreach (Release1SmallCourtesyDropCandidate candidate in drops)
                {
                    (candidate ?? throw new ArgumentException(
                        "Drop candidates cannot be null.")).Validate();
                }

                packaging.Validate();

                // Only discovered products count. The highest asking price wins, and ties go to
                // the ordinally smallest id. With discovered products "b" at 80, "a" at 80 and "c"
                // at 50, "a" is chosen, and an undiscovered product is skipped whatever its price.
                Release1SmallCourtesyProductCandidate? product = products
                    .Where(candidate => candidate.IsDiscovered)
                    .OrderByDescending(candidate => candidate.AskingPrice)
                    .ThenBy(candidate => candidate.ProductId, StringComparer.Ordinal)
                    .FirstOrDefault();
                // Product selection runs before drop selection, so when both are missing the
                // reported status is NoDiscoveredProduct.
                if (product is null)
                {
                    status = Chapter3DeadDropFreezeStatus.NoDiscoveredProduct;
                    return false;
                }

                if (!Release1DeadDropSelection.TryChooseSingle(
                    drops, correlationId, out Release1SmallCourtesyDropCandidate? drop)
                    || drop is null)
                {
                    status = Chapter3DeadDropFreezeStatus.NoEmptyDeadDrop;
                    return false;
                }

                delivery = new Chapter3DeadDropDelivery(
                    drop.Guid,
                    drop.Name,
                    drop.X,
                    drop.Y,
                    drop.Z,
                    product.ProductId,
                    product.ProductName,
                    packaging.PackagingId,
                    packaging.PackagingName,
                    brickCount);
                delivery.Validate();

                status = Chapter3DeadDropFreezeStatus.Frozen;
                return true;
            }
            catch (ArgumentException)
            {
                delivery = null;
                status = Chapter3DeadDropFreezeStatus.InvalidInput;
                return false;
            }
        }
    }
}
