/*
 * Immutable records that each pair a status with a message for callers.
 */
namespace OrganizedCrime.Runtime;

/// <summary>
/// Quote is nullable, so a review result can come back without a quote.
/// </summary>
public sealed record Release1SmallCourtesyReviewResult(
    Release1SmallCourtesyReviewStatus Status,
    Release1SmallCourtesyQuote? Quote,
    string Message);

public sealed record Release1SmallCourtesyDecisionResult(
    Release1SmallCourtesyDecisionStatus Status,
    string Message);
