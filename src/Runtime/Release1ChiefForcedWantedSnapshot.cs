namespace OrganizedCrime.Runtime;
/// <summary>
/// Immutable read of everything the Chapter 3 "wanted in town" step can show.
/// Nullable values are game reads that may be unreadable, so they are not
/// rounded to a comforting false.
/// </summary>
public sealed record Release1ChiefForcedWantedSnapshot(
    bool HasRecord,
    bool LockdownEngaged,
    double? LockdownAgeHours,
    bool Warned,
    bool? CurfewActive,
    bool? Outdoors,
    bool Protected,
    int? PursuitLevel,
    int? LastNightFired,
    int Fires,
    int Dispatches,
    int Refusals,
    bool Armed,
    bool Held,
    float? TimeSinceSighted,
    float? SearchTime,
    bool? Arrested);
