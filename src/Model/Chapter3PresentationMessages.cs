/*
 * Immutable records for chapter 3 output: correlation-tagged text messages and a decision whose
 * options each carry a command.
 */
namespace OrganizedCrime.Model;

public sealed record Chapter3DesiredMessage(
    string CorrelationId,
    string Text);

public sealed record Chapter3DecisionOption(
    string Label,
    Chapter3PresentationCommand Command);

public sealed record Chapter3DesiredDecision(
    string Id,
    string Prompt,
    IReadOnlyList<Chapter3DecisionOption> Options,
    string PromptCorrelationId,
    string RepromptText);
