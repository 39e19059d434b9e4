using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

/// <summary>
/// The pure policy behind Chapter 3 family demand: how much the Family wants per product type, when one is
/// issued and how long it runs, and which product family the game names.
/// </summary>
public static class Chapter3DemandPolicy
{
    /// <summary>How many days out the first demand is issued.</summary>
    public const int IssueOffsetDays = 3;

    /// <summary>Calendar days the player has to meet a demand.</summary>
    public const int DurationDays = 3;

    /// <summary>Display name of the Family locker.</summary>
    public const string FamilyLockerName = "Family locker";

    /// <summary>How much of <paramref name="type"/> one demand asks for, in units.</summary>
    public static int QuantityFor(Chapter3DemandProductType type) =>
        type switch
        {
            Chapter3DemandProductType.Weed => 250,
            Chapter3DemandProductType.Shrooms => 200,
            Chapter3DemandProductType.Meth => 200,
            Chapter3DemandProductType.Cocaine => 150,
            Chapter3DemandProductType.Mdma => 200,
            Chapter3DemandProductType.Heroin => 150,
            _ => throw new ArgumentOutOfRangeException(nameof(type),
                $"Chapter 3 demand product type was unknown: {(int)type}.")
        };

    /// <summary>
    /// Maps the game's <c>Registry.GetItem&lt;DrugItemDefinition&gt;(id).DrugType.ToString()</c> name to a
    /// playable <see cref="Chapter3DemandProductType"/>. False for null, blank, and every other name. The name
    /// is trimmed, then matched case-sensitively against the game's own DrugType names, no synonyms.
    /// </summary>
    public static bool TryParseProductType(string? drugTypeName, out Chapter3DemandProductType type)
    {
        // Weed is only a placeholder for the out value; it is meaningful only when the method
        // returns true.
        type = Chapter3DemandProductType.Weed;
        if (string.IsNullOrWhiteSpace(drugTypeName))
        {
            return false;
        }

        // Surrounding whitespace is ignored, but case still matters: "cocaine" returns false.
        switch (drugTypeName.Trim())
        {
            // The game's names differ from the enum's: Marijuana maps to Weed and Methamphetamine
            // to Meth.
            case "Marijuana":
                type = Chapter3DemandProductType.Weed;
                return true;
            case "Shrooms":
                type = Chapter3DemandProductType.Shrooms;
                return true;
            case "Methamphetamine":
                type = Chapter3DemandProductType.Meth;
                return true;
            case "Cocaine":
                type = Chapter3DemandProductType.Cocaine;
                return true;
            case "MDMA":
                type = Chapter3DemandProductType.Mdma;
                return true;
            case "Heroin":
                type = Chapter3DemandProductType.Heroin;
                return true;
            // Any name without a case here, including future game drug types, is not playable and
            // returns false.
            default:
                return false;
        }
    }

    /// <summary>
    /// Deterministic, hash-pure product-family pick — given the same inputs it picks the same ProductId on any
    /// machine, no <c>UnityEngine.Random</c>, and the order it picks in does not depend on the order
    /// <paramref name="madeProductIds"/> arrives in (the set is distinct and trimmed, then ordered by
    /// <see cref="StringComparer.Ordinal"/>, before anything is read out of it).
    /// </summary>
    /// <remarks>
    /// The selector returns false for an empty or null list — no candidate, nothing to issue — rather than
    /// manufacturing a product id. <paramref name="weekIndex"/> is the game week the demand is issued on.
    /// </remarks>
    public static bool TryPickProduct(IReadOnlyList<string>? madeProductIds, int weekIndex, out string? productId)
    {
        // Null until a pick succeeds; callers must check the return value before using it.
        productId = null;
        if (madeProductIds is null)
        {
            return false;
        }

        // dedupe and trim, order the candidates, then index into the array — the pick depends on the set,
        // not on the order the list came in
        var distinct = madeProductIds
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .Select(static id => id.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(static id => id, StringComparer.Ordinal)
            .ToArray();

        // Null, blank or whitespace-only ids all drop out above, so an all-blank list is treated
        // like an empty one.
        if (distinct.Length == 0)
        {
            return false;
        }

        // the first 8 bytes of the digest, read big-endian — the same on every machine
        var digest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(weekIndex + "\n" + string.Join('\n', distinct)));
        // Eight bytes fill the 64-bit ulong exactly, so the shift never drops a digest byte.
        var slot = 0UL;
        for (var i = 0; i < 8 && i < digest.Length; i++)
        {
            // Big-endian accumulation: bytes 0x01,0x02 give 0x0102, independent of machine byte
            // order.
            slot = (slot << 8) | digest[i];
        }

        // Modulo keeps the index in range; with 3 candidates and slot 10 the pick is distinct[1].
        productId = distinct[(int)(slot % (ulong)distinct.Length)];
        return true;
    }
}
