namespace OrganizedCrime.Model;

/// <summary>
/// Protection purchase constants and effect/receipt identifiers.
/// </summary>
/// <remarks>
/// Each purchase at the weekly price adds 7 days of cover, banked up to 14 days.
/// </remarks>
public static class Release1ChiefProtection
{
    public const int ProtectionWeeklyPrice = 30000;
    public const int CoverDaysPerPurchase = 7;
    public const int MaxBankedDays = 14;
    public const int OfferSuccessfulJobs = 3;
    public const string EffectIdPrefix = "chief-campbell-protection-v1-";

    /// <summary>
    /// Both purchase number and revision go into the id, so purchase 2 at revision 5 ends in
    /// "p2-c5".
    /// </summary>
    public static string EffectId(int purchase, long revision) =>
        $"{EffectIdPrefix}p{purchase}-c{revision}";

    public static bool IsProtectionEffect(Release1NativeEffectJournalEntry effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // Both the prefix and the mission key must match ordinally; a matching prefix under
        // another mission key is not protection.
        return effect.EffectId.StartsWith(EffectIdPrefix, StringComparison.Ordinal)
            && string.Equals(effect.MissionKey, "release1.chief-campbell", StringComparison.Ordinal);
    }

    public static string NativeReceiptId(int purchase, long revision) =>
        $"chief-campbell-protection-native-v1-p{purchase}-c{revision}";
}
