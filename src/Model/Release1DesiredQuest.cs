namespace OrganizedCrime.Model;

/// <summary>
/// A world position for a quest marker or an anchor. A class, so a provider can answer null when
/// the position is not known yet.
/// </summary>
public sealed record Release1WorldPoint(float X, float Y, float Z);

/// <summary>
/// The quest a planner wants the player to see. The projector compares it with what the game
/// shows and applies only the difference.
/// </summary>
public sealed record Release1DesiredQuest(
    string Key,
    string Title,
    IReadOnlyList<Release1DesiredEntry> Entries);

/// <summary>
/// One quest row. Scope names the job step the row belongs to, so later passes can find the row
/// again (to add a marker) without relying on its text or position.
/// </summary>
public sealed record Release1DesiredEntry(
    string Text,
    Release1DesiredEntryState State,
    Release1WorldPoint? Marker = null)
{
    public string? Scope { get; init; }
}
