namespace OrganizedCrime.Runtime {
    /// <summary>
    /// Explicit lifecycle edge table for native organization private properties.
    /// </summary>
    public static class RuntimePropertyLifecycle {
        /// <summary>
        /// Returns whether a native snapshot/apply state machine may move
        /// directly between two states. Cleanup and abort paths remain possible
        /// through their explicit Unloading/Failed exits.
        /// </summary>
        public static bool CanTransition(RuntimePropertyLifecycleState from, RuntimePropertyLifecycleState to) {
            // Unlisted pairs, including a state to itself, are refused.
            switch (from) {
                case RuntimePropertyLifecycleState.Unavailable:
                    return to == RuntimePropertyLifecycleState.Ready;
                case RuntimePropertyLifecycleState.Ready:
                    return to == RuntimePropertyLifecycleState.Starting;
                case RuntimePropertyLifecycleState.Starting:
                    return to == RuntimePropertyLifecycleState.Spawned ||
                           to == RuntimePropertyLifecycleState.Failed;
                case RuntimePropertyLifecycleState.Spawned:
                    return to == RuntimePropertyLifecycleState.Unloading;
                case RuntimePropertyLifecycleState.Unloading:
                    // Unloading may fall back to Spawned, so an unload can be abandoned without
                    // leaving the property unavailable.
                    return to == RuntimePropertyLifecycleState.Unavailable ||
                           to == RuntimePropertyLifecycleState.Spawned ||
                           to == RuntimePropertyLifecycleState.Failed;
            }

            // Failed has no case and so has no exits. Enum values without a case are also refused
            // here.
            return false;
        }
    }
}
