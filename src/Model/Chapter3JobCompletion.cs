/*
 * Validates a finished Chapter 3 job receipt. The job id must be positive, the type must be
 * defined and the reward must not be negative. An attached shutdown or cash-movement record must
 * match the job type, be the only one attached, and be marked paid.
 */
using System;

namespace OrganizedCrime.Model
{
    public sealed record Chapter3JobCompletion(int JobId, Chapter3JobType JobType, int Reward)
    {
        internal Chapter3CashMovement? CashMovement { get; init; }

        internal Chapter3Shutdown? Shutdown { get; init; }

        /// <summary>
        /// Validates this receipt as a whole.
        /// </summary>
        public void Validate()
        {
            if (JobId <= 0)
            {
                throw new ArgumentException(
                    "Chapter 3 completion job id was invalid.", nameof(JobId));
            }

            // Catches out-of-range integers cast into the enum, which the type system alone would
            // accept.
            if (!Enum.IsDefined(typeof(Chapter3JobType), JobType))
            {
                throw new ArgumentException(
                    $"Chapter 3 completion job type was unknown: {(int)JobType}.",
                    nameof(JobType));
            }

            if (Reward < 0)
            {
                throw new ArgumentException(
                    "Chapter 3 completion reward was negative.", nameof(Reward));
            }

            if (Shutdown is not null)
            {
                // The nested record validates itself against the reward first, so its own errors
                // surface before the type and pairing check.
                Shutdown.Validate(Reward, offered: false);

                // For example, an OperationalShutdown job carrying both records fails here. A
                // completion with neither record is checked only on id, type and reward.
                if (JobType != Chapter3JobType.OperationalShutdown ||
                    CashMovement is not null || !Shutdown.Paid)
                {
                    throw new ArgumentException(
                        "Shutdown completion requires a payment receipt.");
                }
            }

            if (CashMovement is not null)
            {
                CashMovement.Validate(Reward, offered: false);

                if (JobType != Chapter3JobType.CashMovement ||
                    Shutdown is not null || !CashMovement.Paid)
                {
                    throw new ArgumentException(
                        "Cash completion requires a confirmed payment receipt.");
                }
            }
        }
    }
}
