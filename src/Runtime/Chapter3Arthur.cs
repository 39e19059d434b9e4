/*
 * Outcome, read, mutation and headquarters-force enums for the chapter-three Arthur visit, and
 * const identity strings for Arthur's NPC.
 */
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace OrganizedCrime.Runtime;

public enum Chapter3ArthurVisitOutcome
{
    Parked,
    Arrived,
    SpawnPending,
    ReadFailed,
    BoundExpired,
    WalkReissued,
    HqPlaced,
    Attacked,
}

/// <summary>
/// These are const strings, so they are compiled into every caller.
/// </summary>
public static class Chapter3ArthurIds
{
    public const string NpcId = "oc_chapter3_arthur";
    public const string FirstName = "Arthur";
    public const string LastName = "Selby";
}

public enum Chapter3ArthurReadStatus
{
    Ready,
    Pending,
    Unavailable,
    Faulted,
}

public enum Chapter3ArthurMutationStatus
{
    Succeeded,
    Rejected,
    Unavailable,
    Ambiguous,
}

/// <summary>
/// Values are set explicitly, so Auto is 0 and is the default; stored integers stay stable if the
/// members are reordered.
/// </summary>
public enum Chapter3ArthurHqForce
{
    Auto = 0,
    On = 1,
    Off = 2,
}
