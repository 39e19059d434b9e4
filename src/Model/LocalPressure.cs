/*
 * Enums for local pressure: why heat decay pauses, what raised pressure, and pressure tiers.
 */
namespace OrganizedCrime.Model;

public enum LocalPressureDecayPauseReason
{
    None,
    QuietGrace,
    ActivePursuit,
    TimeRewound,
    NoElapsedTime,
    NoHeat,
    NoWholePointAccrued
}

public enum LocalPressureReasonCode
{
    WitnessedCrime,
    ContrabandDiscovered,
    Arrest,
    ResistanceOrViolence,
    PursuitEscalation,
    EvadedPursuit,
    VerifiedCurfewOrExposure
}

/// <summary>
/// The tiers ascend by declaration, 0 for Quiet through 3 for Critical, so numeric comparisons
/// follow this order.
/// </summary>
public enum LocalPressureTier
{
    Quiet,
    Noticed,
    Watched,
    Critical
}
