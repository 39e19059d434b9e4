/*
 * Enums and const tuning values for chapter-three make-goods, weekly cuts, the Arthur visit, jobs,
 * demand, delivery holds, freezes and raids; no member has behavior.
 */
using System.Buffers;
using System.Collections.Immutable;

namespace OrganizedCrime.Model;

/// <summary>
/// None is the first member, so default(Chapter3MakeGoodUrgency) is None.
/// </summary>
public enum Chapter3MakeGoodUrgency
{
    None,
    Open,
    WarningDue,
    BeatingDue,
}

public enum Chapter3Phase
{
    NotStarted,
    Active,
}

/// <summary>
/// These const values are compiled into the code that uses them, so changing one needs those
/// callers rebuilt.
/// </summary>
public static class Chapter3MakeGoodTuning
{
    public const int MissedCutPercent = 125;

    public const int DueDays = 2;
    public const int WarningToBeatingDays = 2;
}

public enum Chapter3MakeGoodStatus
{
    Open,
    Overdue,
    Paid,
}

public enum Chapter3MakeGoodStage
{
    None,
    WarningDue,
    BeatingDue
}

public static class Chapter3WeeklyCutTuning
{
    public const int CutAmount = 30000;
    public const int GraceDays = 2;
}

public enum Chapter3WeeklyCutStatus
{
    Due,
    Paid,
    Missed
}

public static class Chapter3ArthurTuning
{
    public const float VisitWalkSpeedFactor = 1.35f;
    public const string VisitWalkSpeedControlId = "oc-arthur-visit";
    public const int VisitWalkSpeedControlPriority = 2;
}

public enum Chapter3ArthurVisitAction
{
    None,
    StartVisit,
    PhoneFallback,
}

public enum Chapter3ArthurVisitKind
{
    None,
    Warning,
    Cooperation,
    Beating,
}

public enum Chapter3JobType
{
    DeadDrop,
    PackageRecovery,
    TemporaryStorageSafehouse,
    EmergencySupply,
    OperationalShutdown,
    CashMovement,
}

public enum Chapter3DemandProductType
{
    Weed,
    Shrooms,
    Meth,
    Cocaine,
    Mdma,
    Heroin,
}

/// <summary>
/// Uninitialized is first, so a default-valued field reads as Uninitialized rather than as a real
/// reason.
/// </summary>
public enum Chapter3DeliveryHoldReason
{
    Uninitialized,
    Empty,
    Short,
    Spread,
    WrongProduct,
    WrongPackaging,
}

public enum Chapter3DeadDropFreezeStatus
{
    Frozen,
    NoDiscoveredProduct,
    NoEmptyDeadDrop,
    InvalidInput,
}

public enum Chapter3PackageRecoveryFreezeStatus
{
    Frozen,
    NoDiscoveredProduct,
    NoEmptyDeadDropPair,
    InvalidInput,
}

/// <summary>
/// The raid enums are internal and are visible only inside this assembly.
/// </summary>
internal enum Chapter3RaidPresence
{
    Unknown,
    Inside,
    Near,
    Clear,
}

internal enum Chapter3RaidEntranceSource
{
    Door,
    Spawn,
    Bounds,
}

internal enum Chapter3RaidRemovalState
{
    Planned,
    Pending,
    Confirmed,
    Ambiguous,
}
