using System.Collections.Generic;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Police;

// The QA surface the patrol commands need beyond the base Chapter 3 target:
// walk a unit on/off a patrol duty, read the unit roster, and apply the local
// heat / lockdown / patrol-auto levers.
//
// The patrol levers ship as default interface members that answer
// "not supported", so a target need not implement all of them.
internal interface IChapter3PatrolQaTarget
{
    /// <summary>
    /// Running the duty, stopping it and reading the roster are required of every target. Only the
    /// levers below have defaults.
    /// </summary>
    Chapter3QaResult PatrolHere(OcPatrolDuty duty);

    Chapter3QaResult PatrolStop();

    IReadOnlyList<string> PatrolStatus();

    /// <summary>
    /// Each default returns a failed result with a message, so callers can report it instead of
    /// needing a type check. A target overrides only the levers it handles.
    /// </summary>
    Chapter3QaResult PatrolHeat(LocalPressureTier tier)
        => new(false, "heat: not supported.");

    Chapter3QaResult PatrolLockdown(bool on)
        => new(false, "lockdown: not supported.");

    Chapter3QaResult PatrolAuto(bool on)
        => new(false, "patrol auto: not supported.");
}
