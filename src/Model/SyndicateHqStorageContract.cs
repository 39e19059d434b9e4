using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

/// <summary>
/// One native closet of the HQ hold room. The GUID is fixed so the game's own storage save finds
/// the same closet again on every load; the local position and yaw place it in the HQ pocket,
/// relative to the interior root.
/// </summary>
public sealed record SyndicateHqStorageDefinition(
    string Name,
    Guid Guid,
    int SlotCount,
    float LocalX,
    float LocalZ,
    float YawDegrees);

/// <summary>
/// The fixed closet layout of the hold room. Closets A to I are the player closets; J is the
/// family locker, which the story keeps apart from them. Saves made before the layout grew hold
/// only closets A and B (the legacy two-closet grid).
/// </summary>
public static class SyndicateHqStorageContract
{
    /// <summary>
    /// Ten, so the family locker takes the largest cash advance (ten $1,000 stacks, one a slot).
    /// </summary>
    public const int SlotsPerCloset = 10;

    public static IReadOnlyList<SyndicateHqStorageDefinition> Definitions { get; } = new[]
    {
        Closet("A", "5f1c0a01-8d2e-4c1b-9a11-0c5e0b7a0001", -6.2f, -4.2f, 0f),
        Closet("B", "5f1c0a01-8d2e-4c1b-9a11-0c5e0b7a0002", -4.6f, -4.2f, 0f),
        Closet("C", "5f1c0a01-8d2e-4c1b-9a11-0c5e0b7a0003", -3.0f, -4.2f, 0f),
        Closet("D", "5f1c0a01-8d2e-4c1b-9a11-0c5e0b7a0004", -1.4f, -4.2f, 0f),
        Closet("E", "5f1c0a01-8d2e-4c1b-9a11-0c5e0b7a0005", 0.2f, -4.2f, 0f),
        Closet("F", "5f1c0a01-8d2e-4c1b-9a11-0c5e0b7a0006", 1.8f, -4.2f, 0f),
        Closet("G", "5f1c0a01-8d2e-4c1b-9a11-0c5e0b7a0007", 3.4f, -4.2f, 0f),
        Closet("H", "5f1c0a01-8d2e-4c1b-9a11-0c5e0b7a0008", 6.2f, -2.4f, 270f),
        Closet("I", "5f1c0a01-8d2e-4c1b-9a11-0c5e0b7a0009", 6.2f, -0.8f, 270f),
        Closet("J", "5f1c0a01-8d2e-4c1b-9a11-0c5e0b7a000a", 6.2f, 2.4f, 270f),
    };

    /// <summary>
    /// The closets the legacy two-closet grid saved, in layout order.
    /// </summary>
    public static IReadOnlyList<SyndicateHqStorageDefinition> LegacyDefinitions { get; } =
        Definitions.Take(2).ToArray();

    public static SyndicateHqStorageDefinition? Find(Guid guid) =>
        Definitions.FirstOrDefault(definition => definition.Guid == guid);

    /// <summary>
    /// Tells which layout a save was written with from the closet GUIDs it holds: only legacy
    /// closets means the legacy grid, any closet outside the contract makes the shape Invalid, so a
    /// foreign storage record is never bound to an HQ closet.
    /// </summary>
    public static SyndicateHqStorageGridShape ClassifySavedShape(IEnumerable<Guid> savedGuids)
    {
        var saved = savedGuids.ToHashSet();
        if (saved.Any(guid => Find(guid) is null))
        {
            return SyndicateHqStorageGridShape.Invalid;
        }

        return saved.All(guid => LegacyDefinitions.Any(definition => definition.Guid == guid))
            && saved.Count > 0
            ? SyndicateHqStorageGridShape.LegacyTwoCloset
            : SyndicateHqStorageGridShape.Current;
    }

    private static SyndicateHqStorageDefinition Closet(string letter, string guid, float x, float z, float yaw) =>
        new("HQ_PlayerLocker_" + letter, Guid.Parse(guid), SlotsPerCloset, x, z, yaw);
}
