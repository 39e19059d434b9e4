namespace OrganizedCrime.Runtime.Chapter3;

/// <summary>
/// Patrol headcount split into foot and vehicle units.
/// </summary>
internal sealed record Chapter3PatrolProfile(
    string Name,
    int Foot,
    int Vehicle,
    bool ReplacesOrdinary = false)
{
    internal int Total => Foot + Vehicle;
}
