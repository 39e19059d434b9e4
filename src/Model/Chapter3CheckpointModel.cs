/*
 * Plain data records for scored properties, native sites at X/Z positions, and the active label
 * set.
 */
using System.Collections.Generic;

namespace OrganizedCrime.Model;

public sealed record Chapter3CheckpointScoredProperty(string Code, int Employees, int Stations);
public sealed record Chapter3CheckpointNativeSite(string Label, float X, float Z);
public sealed record Chapter3CheckpointActiveSet(IReadOnlyList<string> OcLabels, string NativeLabel);
