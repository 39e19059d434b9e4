using Il2CppScheduleOne.Law;

namespace OrganizedCrime.Runtime;

// State for the checkpoint-authority swap around CheckpointBehaviour.Activate/Resume. Maps a clone's NPC pointer
// to its OC checkpoint object and performs the read/write exchange of the manager's current checkpoint.
// Every entry point swallows its exceptions because it runs inside native method prefixes/postfixes/finalizers.
internal sealed record OcCheckpointSwap(bool Swapped, object? Original)
{
    // The nothing-done result: every early-return path hands this back.
    public static OcCheckpointSwap None { get; } = new(false, null);
}

internal static class OcCheckpointSwapState
{
    // The only checkpoint location the OC clone binds.
    internal const CheckpointManager.ECheckpointLocation CloneLocation = CheckpointManager.ECheckpointLocation.Western;

    /// <summary>
    /// One lock guards every read and write of the map.
    /// </summary>
    private static readonly object _gate = new(); // Activate/Resume + map mutations may run off the main thread
    private static readonly System.Collections.Generic.Dictionary<long, object> _checkpoints = new();

    // The clone's NPC root pointer keys the OC checkpoint object.
    public static void MapClone(long npcPointer, object ocCheckpoint)
    {
        // A zero pointer or null checkpoint is ignored; mapping an existing pointer again replaces
        // its checkpoint.
        if (npcPointer == 0 || ocCheckpoint is null) return;
        lock (_gate) _checkpoints[npcPointer] = ocCheckpoint;
    }

    /// <summary>
    /// Removing an unmapped pointer is a no-op.
    /// </summary>
    public static void UnmapClone(long npcPointer) { lock (_gate) _checkpoints.Remove(npcPointer); }

    public static void Clear() { lock (_gate) _checkpoints.Clear(); }

    public static bool TryGetCheckpoint(long npcPointer, out object? ocCheckpoint)
    {
        lock (_gate) return _checkpoints.TryGetValue(npcPointer, out ocCheckpoint);
    }

    // Fails closed: on a non-clone location or an unmapped NPC it returns None with neither callback invoked.
    // Otherwise it reads the original once and writes the OC checkpoint once; any exception returns None.
    public static OcCheckpointSwap BeginSwap(long npcPointer, CheckpointManager.ECheckpointLocation assigned, System.Func<object?> readField, System.Action<object?> writeField)
    {
        // The location check comes first so non-clone behaviours never take the lock.
        if (assigned != CloneLocation) return OcCheckpointSwap.None;
        if (!TryGetCheckpoint(npcPointer, out var ocCheckpoint) || ocCheckpoint is null) return OcCheckpointSwap.None;
        try
        {
            // Read before write so Original holds the pre-swap value. If either call throws, None
            // is returned, so no restore is attempted.
            var original = readField();
            writeField(ocCheckpoint);
            return new OcCheckpointSwap(true, original);
        }
        catch
        {
            return OcCheckpointSwap.None;
        }
    }

    // Restores `swap.Original` through `writeField`; a None/never-swapped result is a no-op.
    // Returns false only if the field could not be restored.
    public static bool EndSwap(OcCheckpointSwap? swap, System.Action<object?> writeField)
    {
        // Returns true for nothing-to-restore, so only a failed write reports false.
        if (swap is null || !swap.Swapped) return true;
        try
        {
            writeField(swap.Original);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
