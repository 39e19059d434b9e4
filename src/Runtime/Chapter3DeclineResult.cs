/*
 * Immutable result pairing an Applied flag with an optional offer id.
 */
namespace OrganizedCrime.Runtime;

public sealed record Chapter3DeclineResult(bool Applied, int? OfferId);
