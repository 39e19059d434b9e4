using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Player-visible snapshot of one Release 1 phone call.
///
/// This value object is deliberately free of Melon, Unity, and S1API
/// dependencies.
/// </summary>
public sealed record Release1PhoneCallProjection
{
    public Release1PhoneCallProjection(
        string CallerName,
        IReadOnlyList<string> StageTexts)
    {
        this.CallerName = CallerName;
        this.StageTexts = StageTexts;
    }

    public string CallerName { get; init; }
    public IReadOnlyList<string> StageTexts { get; init; }

    public static Release1PhoneCallProjection Create(Release1PhoneCallRequest request)
    {
        // The null check runs before Validate, so a null request raises ArgumentNullException.
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        // ToArray copies the stage texts, so changing the request's list afterwards does not alter
        // this snapshot.
        return new Release1PhoneCallProjection(
            request.CallerLabel,
            request.StageTexts.ToArray());
    }
}
