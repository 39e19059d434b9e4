/*
 * A candidate point with its player distance and reachability flags.
 */
namespace OrganizedCrime.Runtime
{
    public sealed record Chapter3ArthurCandidate(
        (float X, float Y, float Z) Point,
        float DistanceToPlayer,
        bool BehindPlayer,
        bool Reachable);
}
