using System;
using S1API.PhoneCalls;

namespace OrganizedCrime.Runtime;

/// <summary>
/// A scripted call from one of the family: the caller label the phone shows and the lines said,
/// one stage each, in order. Shared by Release 1 calls and Arthur's phone fallback, which both
/// hand it to S1API's call queue.
/// </summary>
public sealed class OcRelease1PhoneCallDefinition : PhoneCallDefinition
{
    public OcRelease1PhoneCallDefinition(string callerLabel, string[] stages)
        : base(callerLabel)
    {
        ArgumentNullException.ThrowIfNull(stages);
        foreach (var stage in stages)
            AddStage(stage);
    }
}
