using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>Active means a save is bound and heat is read and written; Faulted means the bound save's heat could not be read.</summary>
public enum LocalPressureRuntimePhase
{
    Inactive,
    Active,
    Faulted
}

public enum LocalPressureReadStatus
{
    Succeeded,
    Pending,
    Failed
}

/// <summary>None goes with an accepted write; every other value names why evidence was refused.</summary>
public enum LocalPressureEvidenceWriteRejectReason
{
    None,
    NotActive,
    StaleEpoch,
    MissingPlayer,
    MissingCorrelation,
    DuplicateCorrelation
}

/// <summary>What the host reports about the loaded save: its folder, how many loads and saves have started, the clock and pursuit.</summary>
public readonly record struct LocalPressureHostLifecycleSnapshot(
    string? SaveFolder,
    long LoadCount,
    long SaveCount,
    double? GameMinutes,
    bool LocalPlayerPursued);

/// <summary>A tier change for one player, tagged with the epochs it happened in.</summary>
public sealed record LocalPressureTierTransitionNotification(
    string PlayerId,
    LocalPressureTier From,
    LocalPressureTier To,
    Guid SessionEpoch,
    long LoadEpoch);

/// <summary>Everyone's heat at one moment, with the phase and epochs it was read in.</summary>
public sealed record LocalPressureRuntimeCensusSnapshot(
    LocalPressureRuntimePhase Phase,
    Guid SessionEpoch,
    long LoadEpoch,
    IReadOnlyList<LocalPressureState> Players);

/// <summary>
/// The host side heat needs: the players it supports and the save lifecycle. Reads fail closed,
/// so an unreadable host gives Pending or Failed, never a guess.
/// </summary>
public interface ILocalPressureRuntimeHostAdapter
{
    LocalPressureReadStatus TryReadSupportedPlayers(out IReadOnlyList<LocalPressurePlayerSample> players);

    LocalPressureReadStatus TryReadLifecycle(out LocalPressureHostLifecycleSnapshot snapshot);
}
