/*
 * Positional records grouping checkpoint data: a snapshot holds a tier, a protection flag, a
 * target, active labels and two lists of status entries, each entry listing its officers.
 */
using System.Collections.Generic;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

public sealed record Chapter3CheckpointStatusEntry(
    string Label,
    string WorldHandle,
    bool Spawned,
    IReadOnlyList<Chapter3CheckpointOfficerEntry> Officers);

/// <summary>
/// Tier is nullable, so a snapshot can carry no tier at all.
/// </summary>
public sealed record Chapter3CheckpointSnapshot(
    LocalPressureTier? Tier,
    bool Protected,
    Chapter3CheckpointTarget Target,
    IReadOnlyList<string> ActiveLabels,
    IReadOnlyList<Chapter3CheckpointStatusEntry> Managed,
    IReadOnlyList<Chapter3CheckpointStatusEntry> Tests,
    string AssertedNative);
