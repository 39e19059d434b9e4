namespace OrganizedCrime.Runtime;

/// <summary>What a condition window saw this poll: unknown holds, clean heals, anything else breaches.</summary>
public enum Release1WindowObservation
{
    Unknown,
    Clean,
    Breached
}

/// <summary>The one step <see cref="Release1ConditionWindow.Decide"/> tells its caller to take.</summary>
public enum Release1WindowDecision
{
    None,
    OpenWindow,
    RecordBreach,
    ClearBreach,
    Elapsed,
    Fail,
    Hold
}

/// <summary>ClearBreach clears a breach on the next clean poll before the window may elapse.</summary>
public enum Release1WindowHealPolicy
{
    ClearBreach,
    HealBeforeElapse
}
