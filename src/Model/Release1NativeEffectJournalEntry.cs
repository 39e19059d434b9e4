namespace OrganizedCrime.Model;

/// <summary>
/// One journalled native effect (a payment, a protection purchase). The effect id carries its
/// kind as a prefix, and the mission key says whose it is.
/// </summary>
public sealed record Release1NativeEffectJournalEntry(string EffectId, string MissionKey);
