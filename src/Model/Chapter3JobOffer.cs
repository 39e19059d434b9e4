/*
 * Describes a Chapter 3 job offer: reward, offered and respond-by days, optional product, plus
 * internal per-type detail records set through init.
 */
namespace OrganizedCrime.Model
{
    public sealed record Chapter3JobOffer(
        int OfferId,
        Chapter3JobType JobType,
        int Reward,
        int OfferedDay,
        int RespondByDay,
        string? ProductId = null,
        string? ProductName = null)
    {
        internal Chapter3StorageRun? StorageRun { get; init; }

        internal Chapter3CashMovement? CashMovement { get; init; }

        internal Chapter3Shutdown? Shutdown { get; init; }
    }
}
