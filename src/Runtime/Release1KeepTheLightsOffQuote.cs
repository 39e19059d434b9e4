/*
 * Immutable records carrying a keep-the-lights-off quote and the outcomes of reviewing and
 * deciding on it. Only the quote has behaviour: Validate checks its assignment first, then the
 * deadline rule for the assignment's mode.
 */
namespace OrganizedCrime.Runtime;

using OrganizedCrime.Model;

public sealed record Release1KeepTheLightsOffQuote(
    Release1KeepTheLightsOffAssignment Assignment,
    double? DeadlineDurationHours)
{
    public void Validate()
    {
        // The assignment is validated before its Mode is read, so a failing assignment throws
        // before any deadline check.
        this.Assignment.Validate();
        if (this.Assignment.Mode == Release1KeepTheLightsOffAssignmentMode.Recovery)
        {
            if (this.DeadlineDurationHours is not null)
            {
                throw new ArgumentException("Recovery quotes cannot have a deadline.", nameof(this.DeadlineDurationHours));
            }
        }
        else if (this.DeadlineDurationHours != 72d)
        {
            // Any non-Recovery mode needs exactly 72; a null deadline also throws here, because
            // null != 72d is true, as does 71.5.
            throw new ArgumentException("Timed Keep the Lights Off stages require a 72-hour duration.", nameof(this.DeadlineDurationHours));
        }
    }
}

public sealed record Release1KeepTheLightsOffReviewResult(
    Release1KeepTheLightsOffReviewStatus Status,
    Release1KeepTheLightsOffQuote? Quote,
    string Message);

public sealed record Release1KeepTheLightsOffDecisionResult(
    Release1KeepTheLightsOffDecisionStatus Status,
    string Message);
