using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Runtime;

/// <summary>
/// A phone call a Release 1 mission asks the phone queue for: who is calling and what is said,
/// one stage each. Validate guards the queue against a call the phone could not show.
/// </summary>
public sealed record Release1PhoneCallRequest(string CallerLabel, IReadOnlyList<string> StageTexts)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(CallerLabel))
            throw new ArgumentException("Release 1 phone call caller was blank.", nameof(CallerLabel));
        if (StageTexts is null || StageTexts.Count == 0 || StageTexts.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Release 1 phone call stages were missing or blank.", nameof(StageTexts));
    }
}

/// <summary>
/// Base of the commands a Release 1 presentation (a Nell button) hands back to the story through
/// IRelease1PresentationCommandSink.
/// </summary>
public abstract record Release1PresentationCommand;
