/*
 * Pairs a chosen property code with an optional pick day.
 */
namespace OrganizedCrime.Model;

public sealed record Chapter3CheckpointTarget(string PropertyCode, int? PickDay);
