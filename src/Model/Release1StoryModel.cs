/*
 * The release-one story vocabulary: mission states, relationships, outcomes, recovery modes,
 * per-mission assignment and selection statuses, room and container observations, chief states,
 * native effect phases and commands, transition kinds and reject reasons. Several missions declare
 * their own AssignmentMode enum with the same members (Primary, MakeGood, Recovery) and their own
 * SelectionStatus enum. These are distinct types, so values cannot pass between them without a
 * cast. Where None or a neutral member is listed first, it is the default of that enum.
 */
namespace OrganizedCrime.Model;

/// <summary>
/// Locked is first, so default(Release1MissionState) is Locked.
/// </summary>
public enum Release1MissionState
{
    Locked,
    Offered,
    Deferred,
    Accepted,
    Active,
    Abandoned,
    MakeGoodOffered,
    MakeGoodActive,
    RecoveryAvailable,
    RecoveryActive,
    Satisfied
}

public enum Release1RelationshipState
{
    Unstarted,
    Deferred,
    Accepted
}

public enum Release1MissionOutcome
{
    None,
    OnTime,
    Late,
    Abandoned,
    RequiredFailure,
    MakeGoodFailure,
    RecoveryFailure
}

public enum Release1RecoveryMode
{
    None,
    StandardMakeGood,
    GuaranteedRecovery
}

public enum Release1DesiredEntryState
{
    Inactive,
    Active,
    Complete
}

public enum Release1ProductionStationKind
{
    ChemistryStation,
    LabOven,
    MixingStation,
    Cauldron,
    DryingRack
}

public enum Release1ShortNoticeValueConvention
{
    PerUnit,
    PerStack
}

public enum Release1ShortNoticeAssignmentMode
{
    Primary,
    MakeGood,
    Recovery
}

/// <summary>
/// The selection statuses differ per mission: some report NoEmptyDeadDrop, others
/// InsufficientEmptyDeadDrops, and Release1TheEnvelopeSelectionStatus has only Selected and
/// InvalidInput.
/// </summary>
public enum Release1ShortNoticeSelectionStatus
{
    Selected,
    NoDiscoveredProduct,
    NoEmptyDeadDrop,
    InvalidInput
}

public enum Release1RoomWithNoNameAssignmentMode
{
    Primary,
    MakeGood,
    Recovery
}

public enum Release1RoomWithNoNameSelectionStatus
{
    Selected,
    NoDiscoveredProduct,
    InsufficientEmptyDeadDrops,
    InvalidInput
}

public enum Release1WrongAddressAssignmentMode
{
    Primary,
    MakeGood,
    Recovery
}

public enum Release1WrongAddressSelectionStatus
{
    Selected,
    NoDiscoveredProduct,
    InsufficientEmptyDeadDrops,
    InvalidInput
}

public enum Release1SmallCourtesyAssignmentMode
{
    Primary,
    MakeGood,
    Recovery
}

public enum Release1SmallCourtesyAssignmentSelectionStatus
{
    Selected,
    NoDiscoveredProduct,
    NoEmptyDeadDrop,
    InvalidInput
}

public enum Release1TheEnvelopeAssignmentMode
{
    Primary,
    MakeGood,
    Recovery
}

public enum Release1TheEnvelopeClosetObservation
{
    RoomNotReady,
    ClosetUnreadable,
    NoCash,
    Shortfall,
    Sufficient,
    Spread
}

public enum Release1TheEnvelopeSelectionStatus
{
    Selected,
    InvalidInput
}

public enum Release1KeepTheLightsOffAssignmentMode
{
    Primary,
    MakeGood,
    Recovery
}

public enum Release1KeepTheLightsOffSelectionStatus
{
    Selected,
    NoOwnedProperty,
    NoAssignedEmployee,
    InvalidInput
}

public enum Release1HoldRoomReadiness
{
    Ready,
    NotReady,
    Unavailable
}

/// <summary>
/// ZeroLength and Empty are separate members, so a caller can tell them apart.
/// </summary>
public enum Release1ContainerObservation
{
    ZeroLength,
    Empty,
    ExactlyOne,
    Several,
    Contaminated
}

public enum Release1HoldObservation
{
    RoomNotReady,
    Held,
    Missing,
    Ambiguous
}

public enum Release1ChiefState
{
    Adopted,
    DemandOpen,
    Paying,
    Settled,
    Declined,
    PayingProtection
}

/// <summary>
/// The three phases line up by name and position with the three command kinds below (Prepare,
/// MarkApplied, Commit).
/// </summary>
public enum Release1NativeEffectPhase
{
    Prepared,
    Applied,
    Committed
}

public enum Release1NativeEffectCommandKind
{
    Prepare,
    MarkApplied,
    Commit
}

public enum Release1TransitionKind
{
    IntroAccepted,
    IntroDeferred,
    MissionOffered,
    MissionDeferred,
    MissionReoffered,
    MissionAccepted,
    MissionActivated,
    MissionCompleted,
    MissionAbandoned,
    RequiredFailure,
    MakeGoodOffered,
    MakeGoodDeferred,
    MakeGoodAccepted,
    MakeGoodFailed,
    RecoveryAccepted,
    RecoveryFailed,
    Release1Recognized,
    ChiefPaymentAccepted,
    ChiefProtectionAccepted
}

public enum Release1CompletionTiming
{
    OnTime,
    Late
}

/// <summary>
/// Pending is first, so a new attempt defaults to Pending.
/// </summary>
public enum Release1PhonePresentationAttemptState
{
    Pending,
    Attempting,
    Delivered,
    Ambiguous,
    Completed
}

/// <summary>
/// The bands ascend by declaration from 0 for Cold to 4 for RegionalProspect, so numeric
/// comparisons follow this order.
/// </summary>
public enum Release1StandingBand
{
    Cold,
    Tolerated,
    Useful,
    Trusted,
    RegionalProspect
}

/// <summary>
/// None is first, so an unset reject reason means no reason was recorded.
/// </summary>
public enum Release1StoryTransitionRejectReason
{
    None,
    MissingState,
    InvalidCommand,
    InvalidCorrelation,
    CorrelationMismatch,
    UnknownMission,
    WrongState,
    WrongAttempt,
    InvalidReceipt,
    DuplicateReceipt,
    InvalidTerms,
    InvalidTime,
    MissingCompletionTiming,
    MissingRewardAuthorization,
    MissingQuietReceipt,
    MissingRecognitionReceipt,
    TerminalState
}

/// <summary>
/// This enum is separate from the story transition reject reasons, and its values do not match
/// theirs by number.
/// </summary>
public enum Release1NativeEffectTransitionRejectReason
{
    None,
    InvalidCommand,
    InvalidEffect,
    DuplicateConflict,
    WrongPhase,
    MissingNativeReceipt,
    MissingStoryCorrelation
}
