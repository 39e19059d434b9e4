namespace OrganizedCrime.Model;

/// <summary>
/// One read of the HQ hold room: whether it can be read at all, and each closet's slots.
/// </summary>
public sealed record Release1HoldRoomSnapshot(
    Release1HoldRoomReadiness Readiness,
    IReadOnlyList<Release1HoldRoomClosetSnapshot> Closets)
{
    /// <summary>
    /// Throws ArgumentException for a read no classifier should trust: a missing or repeated
    /// closet, or a slot outside its closet.
    /// </summary>
    public void Validate()
    {
        if (Closets is null)
            throw new ArgumentException("Hold room snapshot had no closet list.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var closet in Closets)
        {
            if (closet is null)
                throw new ArgumentException("Hold room snapshot had a null closet.");
            closet.Validate();
            if (!seen.Add(closet.ClosetGuid))
                throw new ArgumentException("Hold room snapshot listed a closet twice.");
        }
    }
}

/// <summary>
/// One closet: its guid, how many slots it has and the slots read from it.
/// </summary>
public sealed record Release1HoldRoomClosetSnapshot(
    string ClosetGuid,
    int SlotCount,
    IReadOnlyList<Release1SmallCourtesySlotSnapshot> Slots)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ClosetGuid) || SlotCount < 0 || Slots is null)
            throw new ArgumentException("Closet snapshot was incomplete.");
        var indices = new HashSet<int>();
        foreach (var slot in Slots)
        {
            if (slot is null)
                throw new ArgumentException("Closet snapshot had a null slot.");
            slot.Validate();
            if (slot.SlotIndex >= SlotCount || !indices.Add(slot.SlotIndex))
                throw new ArgumentException("Closet snapshot had a slot outside its closet or twice.");
        }
    }
}
