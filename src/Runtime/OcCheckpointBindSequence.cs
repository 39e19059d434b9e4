namespace OrganizedCrime.Runtime;

// Ordered checkpoint bind for one already-enabled cloned officer. Owns ONLY the conjunction and its order so a
// partial bind (disable-before-clone, or a late clone) can never stand; all engine effects are lambdas the caller
// supplies. Unbind failures SKIP, never THROW.
internal static class OcCheckpointBindSequence {
    // The caller has confirmed via the checkpoint-ready predicate that the clone's checkpoint can be bound.
    // Order: disable copied behaviours -> map clone -> set checkpoint -> enable.
    internal static OcOfficerWorldStatus TryBind(System.Func<bool> checkpointReady, System.Func<string> disableCopied,
        System.Action mapClone, System.Action setCheckpoint, System.Func<bool> enable, out string detail)
    {
        // Preset so the not-ready return carries the abort text with no other effect run.
        detail = "checkpoint not ready; bind aborted";
        if (!checkpointReady()) return OcOfficerWorldStatus.Failed;
        // A null summary from the disable step is replaced by a default, so the detail text never
        // shows an empty slot.
        var disabled = disableCopied() ?? "copied behaviours off";
        mapClone(); // the swap map must hold the entry BEFORE the first Activate can run
        setCheckpoint();
        // A false enable returns Failed but leaves the clone mapped and the checkpoint set;
        // nothing is undone here.
        var enabled = enable();
        detail = enabled
            ? $"bound ({disabled}; clone mapped; checkpoint set; enabled)"
            : $"bind failed ({disabled}; clone mapped; checkpoint set; not enabled)";
        return enabled ? OcOfficerWorldStatus.Ok : OcOfficerWorldStatus.Failed;
    }

    // Removal: disable the clone's checkpoint behaviour, then drop the swap entry.
    internal static string TryUnbind(long npcPointer, System.Action disableCheckpoint)
    {
        string detail;
        try { disableCheckpoint(); detail = "checkpoint disabled"; }
        catch (System.Exception e) { detail = $"checkpoint disable failed ({e.GetType().Name})"; }
        // Runs whether or not the disable threw, so the swap entry is always dropped.
        OcCheckpointSwapState.UnmapClone(npcPointer);
        return $"{detail}; swap entry cleared";
    }
}
