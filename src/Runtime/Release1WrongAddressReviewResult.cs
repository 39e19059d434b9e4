/*
 * Immutable results pairing a status with a message, where a review result may also carry a quote.
 */
namespace OrganizedCrime.Runtime;

public sealed record Release1WrongAddressReviewResult(
    Release1WrongAddressReviewStatus Status,
    Release1WrongAddressQuote? Quote,
    string Message);

public sealed record Release1WrongAddressDecisionResult(
    Release1WrongAddressDecisionStatus Status,
    string Message);
