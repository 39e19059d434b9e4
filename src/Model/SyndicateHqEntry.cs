/*
 * Enums and layout constants for the syndicate headquarters entry: entry states, prompt kinds,
 * prompt sizing, storage status and grid shape, return paths, material roles and prop anchors.
 */
namespace OrganizedCrime.Model;

/// <summary>
/// Detached is first, so default(SyndicateHqEntryState) is Detached.
/// </summary>
public enum SyndicateHqEntryState
{
    Detached,
    AwaitingDoor,
    LockedPrompt,
    EnterPrompt,
    Entering,
    Inside,
    Exiting,
    Faulted,
    Disposed,
}

public enum SyndicateHqPromptKind
{
    None,
    Locked,
    Enter,
    Exit,
    Fault,
}

/// <summary>
/// Sizes are floats and font sizes are ints; as consts they are compiled into the code that uses
/// them.
/// </summary>
public static class SyndicateHqPromptLayout
{
    public const float Width = 560f;
    public const float Height = 156f;
    public const float ActionHeight = 48f;
    public const int BodyFontSize = 22;
    public const int ActionFontSize = 20;
}

public enum SyndicateHqStorageStatus
{
    NotPrepared,
    Ready,
    NotCanonicalHost,
    SaveBindingChanged,
    GridUnavailable,
    IdentityConflict,
    SpawnUnavailable,
    ValidationFailed,
    Disposed,
}

/// <summary>
/// Invalid is first, so an unset grid shape reads as Invalid.
/// </summary>
public enum SyndicateHqStorageGridShape
{
    Invalid,
    LegacyTwoCloset,
    Current,
}

public enum SyndicateHqReturnPath
{
    NoSafeReturn,
    CapturedExteriorPosition,
    DoorAccessPoint,
}

public enum SyndicateHqMaterialRole
{
    Floor,
    Brick,
    Ceiling,
    Wood,
    Metal,
    Accent,
}

public enum SyndicateHqNativePropAnchor
{
    Floor,
    Center,
}
