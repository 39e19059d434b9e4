namespace OrganizedCrime.Model;

/// <summary>
/// The accepted terms of one Small Courtesy attempt: the packaged product the family asks for and
/// the empty drop it is to be left in.
/// </summary>
public sealed record Release1SmallCourtesyAssignment(
    string MissionKey,
    int Attempt,
    Release1SmallCourtesyAssignmentMode Mode,
    string AuthorizationCorrelationId,
    string ProductId,
    string PackagingId,
    int Quantity,
    string DropGuid,
    string DropName)
{
    public void Validate()
    {
        Release1AssignmentRules.RequireHeader(MissionKey, "release1.small-courtesy", Attempt, AuthorizationCorrelationId);
        if (!Enum.IsDefined(Mode)) throw new ArgumentException("Assignment mode was unknown.");
        if (string.IsNullOrWhiteSpace(ProductId) || string.IsNullOrWhiteSpace(PackagingId) || Quantity < 1
            || string.IsNullOrWhiteSpace(DropGuid) || DropName is null)
            throw new ArgumentException("Small Courtesy needs goods and a drop.");
    }
}

/// <summary>
/// The accepted terms of one Wrong Address attempt: the package (one packaged unit) and its route,
/// from the drop it was wrongly left in to the drop it belongs in.
/// </summary>
public sealed record Release1WrongAddressAssignment(
    string MissionKey,
    int Attempt,
    Release1WrongAddressAssignmentMode Mode,
    string AuthorizationCorrelationId,
    string ProductId,
    string PackagingId,
    string WrongDropGuid,
    string WrongDropName,
    string RightDropGuid,
    string RightDropName)
{
    public void Validate()
    {
        Release1AssignmentRules.RequireHeader(MissionKey, "release1.wrong-address", Attempt, AuthorizationCorrelationId);
        if (!Enum.IsDefined(Mode)) throw new ArgumentException("Assignment mode was unknown.");
        if (string.IsNullOrWhiteSpace(ProductId) || string.IsNullOrWhiteSpace(PackagingId)
            || string.IsNullOrWhiteSpace(WrongDropGuid) || string.IsNullOrWhiteSpace(RightDropGuid)
            || WrongDropName is null || RightDropName is null
            || string.Equals(WrongDropGuid, RightDropGuid, StringComparison.Ordinal))
            throw new ArgumentException("Wrong Address needs a package and two different drops.");
    }
}

/// <summary>The accepted terms of one Keep the Lights Off attempt.</summary>
public sealed record Release1KeepTheLightsOffAssignment(
    string MissionKey,
    int Attempt,
    Release1KeepTheLightsOffAssignmentMode Mode,
    string AuthorizationCorrelationId)
{
    public void Validate()
    {
        Release1AssignmentRules.RequireHeader(MissionKey, "release1.keep-the-lights-off", Attempt, AuthorizationCorrelationId);
        if (!Enum.IsDefined(Mode)) throw new ArgumentException("Assignment mode was unknown.");
    }
}

/// <summary>The accepted terms of one The Envelope attempt.</summary>
public sealed record Release1TheEnvelopeAssignment(
    string MissionKey,
    int Attempt,
    Release1TheEnvelopeAssignmentMode Mode,
    string AuthorizationCorrelationId)
{
    public void Validate()
    {
        Release1AssignmentRules.RequireHeader(MissionKey, "release1.the-envelope", Attempt, AuthorizationCorrelationId);
        if (!Enum.IsDefined(Mode)) throw new ArgumentException("Assignment mode was unknown.");
    }
}

/// <summary>
/// How far one Room With No Name attempt got: staged at the drop, taken into custody, stowed in
/// the hold room, and held for the full window. A flag once set never clears within the attempt.
/// The acceptance time, in canonical game minutes, is what the deadline counts from.
/// </summary>
public sealed record Release1RoomWithNoNameProgress(
    int Attempt,
    bool Staged,
    bool Custody,
    bool Stowed,
    bool HoldSatisfied,
    double? AcceptedAtGameMinutes = null)
{
    public void Validate()
    {
        if (Attempt < 1) throw new ArgumentException($"Progress attempt {Attempt} was below 1.");
        if (AcceptedAtGameMinutes is { } accepted && (!double.IsFinite(accepted) || accepted < 0d))
            throw new ArgumentException("Acceptance time was not a finite, non-negative game minute.");
    }
}

/// <summary>
/// Whether the goods of one Short Notice attempt were seen spread over several slots, and when it
/// was accepted (canonical game minutes), which its deadline counts from.
/// </summary>
public sealed record Release1ShortNoticeProgress(int Attempt, bool SpreadNoticed, double? AcceptedAtGameMinutes = null)
{
    public void Validate()
    {
        if (Attempt < 1) throw new ArgumentException($"Progress attempt {Attempt} was below 1.");
        if (AcceptedAtGameMinutes is { } accepted && (!double.IsFinite(accepted) || accepted < 0d))
            throw new ArgumentException("Acceptance time was not a finite, non-negative game minute.");
    }
}

/// <summary>Whether the package of one Wrong Address attempt was staged in the wrong drop; it is staged once.</summary>
public sealed record Release1WrongAddressProgress(int Attempt, bool Staged)
{
    public void Validate()
    {
        if (Attempt < 1) throw new ArgumentException($"Progress attempt {Attempt} was below 1.");
    }
}

/// <summary>Whether the cash of one The Envelope attempt was seen spread over several slots.</summary>
public sealed record Release1TheEnvelopeProgress(int Attempt, bool SpreadNoticed)
{
    public void Validate()
    {
        if (Attempt < 1) throw new ArgumentException($"Progress attempt {Attempt} was below 1.");
    }
}

/// <summary>
/// The quiet window of one Keep the Lights Off attempt: when the area was first confirmed clear,
/// and since when a breach has stood, both in canonical game minutes.
/// </summary>
public sealed record Release1KeepTheLightsOffProgress(
    int Attempt,
    double? ClearConfirmedAtGameMinutes,
    double? BreachSincePassGameMinutes)
{
    public void Validate()
    {
        if (Attempt < 1) throw new ArgumentException($"Progress attempt {Attempt} was below 1.");
        if (ClearConfirmedAtGameMinutes is { } clear && (!double.IsFinite(clear) || clear < 0d)
            || BreachSincePassGameMinutes is { } breach && (!double.IsFinite(breach) || breach < 0d))
            throw new ArgumentException("Keep the Lights Off window minutes were not finite, non-negative game minutes.");
    }
}

