/*
 * Immutable snapshot of on-foot, outdoors, optional pursuit level, optional arrest flag and detail
 * text.
 */
namespace OrganizedCrime.Runtime;

public sealed record Chapter3PlayerExposure(bool OnFoot, bool Outdoors, int? PursuitLevel, bool? Arrested, string Detail);
