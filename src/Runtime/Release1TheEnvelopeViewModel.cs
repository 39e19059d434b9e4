/*
 * Immutable card state: visibility, stage, text, and whether review, accept or defer is allowed.
 */
namespace OrganizedCrime.Runtime;

public sealed record Release1TheEnvelopeViewModel(
    bool Visible,
    Release1TheEnvelopeCardStage Stage,
    string Title,
    string Body,
    bool CanReview,
    bool CanAccept,
    bool CanDefer);
