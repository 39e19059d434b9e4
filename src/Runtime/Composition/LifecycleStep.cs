/*
 * A named lifecycle action whose kind defaults to Timed.
 */
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Composition;

internal sealed record LifecycleStep(string Name, Action Run, LifecycleStepKind Kind = LifecycleStepKind.Timed);
