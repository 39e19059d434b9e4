using System.Collections.Generic;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The complete visit gate: <see cref="Met"/> holds only when every condition holds.
/// </summary>
public sealed record Chapter3ArthurVisitConditions(
    bool OnFoot,
    bool Outdoors,
    bool ClearOfPursuit,
    string Detail)
{
    /// <summary>
    /// All three must hold; the Detail text plays no part in Met.
    /// </summary>
    public bool Met => OnFoot && Outdoors && ClearOfPursuit;

    /// <summary>All conditions met.</summary>
    public static Chapter3ArthurVisitConditions Clear(string detail = "on foot, outdoors, clear of pursuit")
    {
        return new Chapter3ArthurVisitConditions(true, true, true, detail);
    }

    /// <summary>
    /// Passes the flags as given; Met can still be true if every argument is true.
    /// </summary>
    public static Chapter3ArthurVisitConditions Blocked(bool onFoot, bool outdoors, bool clearOfPursuit, string detail)
    {
        return new Chapter3ArthurVisitConditions(onFoot, outdoors, clearOfPursuit, detail);
    }
}

/// <summary>
/// One row of the external observer's record: the outcome and the lines describing what the seams said.
/// </summary>
public sealed record Chapter3ArthurVisitStep(
    Chapter3ArthurVisitOutcome Outcome,
    IReadOnlyList<string> Lines);
