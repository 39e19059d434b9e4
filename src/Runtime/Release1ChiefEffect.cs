using System;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Names for the Chief's native cash charges: scope, wallet, kind, effect ids and receipt ids.
/// </summary>
public static class Release1ChiefEffect
{
    /// <summary>Journal scope for every Release 1 native cash charge.</summary>
    public const string Scope = "chief-campbell";
    /// <summary>The wallet a charge debits.</summary>
    public const string WalletSource = "player-wallet";
    /// <summary>The one native effect kind.</summary>
    public const string Kind = "CashTransfer";

    /// <summary>Prefix of the effect ids this ledger family owns.</summary>
    public const string EffectIdPrefix = "chief-campbell-cash-v1-";

    /// <summary>Builds the deterministic effect id for a charge at this round and ledger revision.</summary>
    public static string EffectId(int round, long revision) =>
        $"{EffectIdPrefix}r{round}-c{revision}";

    /// <summary>
    /// True for an effect this family wrote.
    /// </summary>
    public static bool IsCashEffect(Release1NativeEffectJournalEntry effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // Both the prefix and the mission key must match, so a foreign entry whose id happens to
        // share the prefix is not claimed.
        return effect.EffectId.StartsWith(EffectIdPrefix, StringComparison.Ordinal) &&
               string.Equals(effect.MissionKey, "release1.chief-campbell", StringComparison.Ordinal);
    }

    /// <summary>
    /// The native receipt id for the charge at this round and ledger revision.
    /// </summary>
    public static string NativeReceiptId(int round, long revision) =>
        $"chief-campbell-cash-native-v1-r{round}-c{revision}";
}
