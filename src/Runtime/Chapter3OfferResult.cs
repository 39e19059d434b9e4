/*
 * Immutable result pairing an Applied flag with an optional job id.
 */
namespace OrganizedCrime.Runtime;

public sealed record Chapter3OfferResult(bool Applied, int? JobId);
