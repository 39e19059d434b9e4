/*
 * Immutable records pair a status with a message, for review outcomes and decision outcomes.
 */
namespace OrganizedCrime.Runtime;

/// <summary>
/// Quote is nullable, so callers must check it before use.
/// </summary>
public sealed record Release1RoomWithNoNameReviewResult(
    Release1RoomWithNoNameReviewStatus Status,
    Release1RoomWithNoNameQuote? Quote,
    string Message);

public sealed record Release1RoomWithNoNameDecisionResult(
    Release1RoomWithNoNameDecisionStatus Status,
    string Message);
