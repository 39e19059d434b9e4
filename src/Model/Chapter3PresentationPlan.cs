/*
 * Bundles messages, an optional decision and an optional quest.
 */
namespace OrganizedCrime.Model;

public sealed record Chapter3PresentationPlan(
    IReadOnlyList<Chapter3DesiredMessage> Messages,
    Chapter3DesiredDecision? Decision,
    Release1DesiredQuest? Quest = null)
{
    /// <summary>
    /// Each read builds a new plan with nothing to show.
    /// </summary>
    public static Chapter3PresentationPlan Empty => new(Array.Empty<Chapter3DesiredMessage>(), null);
}
