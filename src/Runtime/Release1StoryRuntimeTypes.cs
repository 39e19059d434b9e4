using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The story runtime's lifecycle, as Chapter 3's: Detached until the first pre-load, Active between
/// a load and the next pre-load, Saving between save start and complete, Quarantined when the
/// story file or host could not be trusted.
/// </summary>
public enum Release1StoryRuntimePhase
{
    Detached = 0,
    AwaitingLoad = 1,
    Active = 2,
    Saving = 3,
    Quarantined = 4,
    Disposed = 5
}

/// <summary>
/// Why a lifecycle step or story command was refused. None is 0 and marks an accepted step.
/// </summary>
public enum Release1StoryRuntimeRejectReason
{
    None = 0,
    Inactive,
    InvalidTransition,
    EffectNotFound,
    StaleEpoch,
    ContextPending,
    NotAuthoritative,
    UnsupportedMultiplayer,
    AmbiguousIdentity,
    ContextFaulted,
    IdentityMismatch,
    SidecarLoadFailed,
    SidecarSaveFailed,
    Quarantined,
    Disposed,
    RepositoryUnbound,
    RepositoryPathMismatch,
    RepositoryFaulted
}

public enum Release1StoryCommandStatus
{
    Accepted,
    NoOp,
    Rejected
}

/// <summary>
/// Outcome of one story command. State is the story after the command (unchanged when refused or
/// a no-op), so a caller never has to read the runtime again.
/// </summary>
public sealed record Release1StoryRuntimeCommandResult(
    Release1StoryCommandStatus Status,
    Release1StoryRuntimeRejectReason RejectReason,
    Release1StoryState? State,
    string Message)
{
    public bool Accepted => Status == Release1StoryCommandStatus.Accepted;
}
