namespace OrganizedCrime.Model;

/// <summary>
/// What Chief Campbell's protection looks like to the rest of the mod: whether it was offered,
/// the day it runs until (null when none was bought) and whether today is covered.
/// </summary>
public sealed record Release1ChiefProtectionSnapshot(
    bool Offered,
    int? ProtectedUntilDay,
    bool CoveredNow);
