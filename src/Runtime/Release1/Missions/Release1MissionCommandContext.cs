/*
 * Bundles thirteen delegates from the coordinator into one object, so mission handlers can read
 * and replace story state, run gate checks, build rejections, execute core commands and persist
 * state without holding the coordinator itself. The handler in the next file reaches all
 * coordinator state and behaviour through these properties. Each property is set once in the
 * constructor and is read-only afterwards.
 */
namespace OrganizedCrime.Runtime.Release1.Missions
{
    /// <summary>Coordinator-owned command primitives consumed by mission handlers.</summary>
    internal sealed class Release1MissionCommandContext
    {
        /// <summary>
        /// Every delegate is required, and a null argument throws ArgumentNullException naming that
        /// parameter. After construction, handlers can invoke any property without a null check.
        /// The delegates are only stored here and never invoked, so each later call sees the
        /// coordinator's state at that moment.
        /// </summary>
        public Release1MissionCommandContext(
            System.Func<Model.Release1StoryState> getState,
            System.Action<Model.Release1StoryState> setState,
            System.Func<Model.Release1StoryHostContextSnapshot> getActiveContext,
            System.Func<long> getLastPersistedRevision,
            System.Action<long> setLastAppliedRevision,
            System.Func<Release1StoryRuntimePhase> getPhase,
            System.Func<Model.Release1StoryCommand, Release1StoryRuntimeCommandResult> checkStoryCommandGate,
            System.Func<Release1StoryRuntimeCommandResult> checkPresentationMutationGate,
            System.Func<Release1StoryRuntimeCommandResult> checkEffectMutationGate,
            System.Func<Release1StoryRuntimeCommandResult> checkCurrentAuthority,
            System.Func<Release1StoryRuntimeRejectReason, string, Release1StoryRuntimeCommandResult> reject,
            TryExecuteCoreDelegate tryExecuteCore,
            System.Func<Model.Release1StoryState, string, Release1StoryRuntimeCommandResult> persistState)
        {
            GetState = getState ?? throw new System.ArgumentNullException(nameof(getState));
            SetState = setState ?? throw new System.ArgumentNullException(nameof(setState));
            GetActiveContext = getActiveContext ?? throw new System.ArgumentNullException(nameof(getActiveContext));
            GetLastPersistedRevision = getLastPersistedRevision ?? throw new System.ArgumentNullException(nameof(getLastPersistedRevision));
            SetLastAppliedRevision = setLastAppliedRevision ?? throw new System.ArgumentNullException(nameof(setLastAppliedRevision));
            GetPhase = getPhase ?? throw new System.ArgumentNullException(nameof(getPhase));
            CheckStoryCommandGate = checkStoryCommandGate ?? throw new System.ArgumentNullException(nameof(checkStoryCommandGate));
            CheckPresentationMutationGate = checkPresentationMutationGate ?? throw new System.ArgumentNullException(nameof(checkPresentationMutationGate));
            CheckEffectMutationGate = checkEffectMutationGate ?? throw new System.ArgumentNullException(nameof(checkEffectMutationGate));
            CheckCurrentAuthority = checkCurrentAuthority ?? throw new System.ArgumentNullException(nameof(checkCurrentAuthority));
            Reject = reject ?? throw new System.ArgumentNullException(nameof(reject));
            TryExecuteCore = tryExecuteCore ?? throw new System.ArgumentNullException(nameof(tryExecuteCore));
            PersistState = persistState ?? throw new System.ArgumentNullException(nameof(persistState));
        }

        /// <summary>
        /// This is a delegate, not a snapshot: each call reads the current state. A value fetched
        /// before SetState or a successful PersistState may therefore be stale.
        /// </summary>
        public System.Func<Model.Release1StoryState> GetState { get; }
        public System.Action<Model.Release1StoryState> SetState { get; }
        public System.Func<Model.Release1StoryHostContextSnapshot> GetActiveContext { get; }
        public System.Func<long> GetLastPersistedRevision { get; }
        public System.Action<long> SetLastAppliedRevision { get; }
        public System.Func<Release1StoryRuntimePhase> GetPhase { get; }
        /// <summary>
        /// The handler treats a null result from a gate as permission to continue. Any non-null
        /// result is returned to its caller unchanged.
        /// </summary>
        public System.Func<Model.Release1StoryCommand, Release1StoryRuntimeCommandResult> CheckStoryCommandGate { get; }
        public System.Func<Release1StoryRuntimeCommandResult> CheckPresentationMutationGate { get; }
        public System.Func<Release1StoryRuntimeCommandResult> CheckEffectMutationGate { get; }
        public System.Func<Release1StoryRuntimeCommandResult> CheckCurrentAuthority { get; }
        /// <summary>
        /// Builds the result for a rejected command from a reason and a human-readable message. The
        /// handler returns it directly.
        /// </summary>
        public System.Func<Release1StoryRuntimeRejectReason, string, Release1StoryRuntimeCommandResult> Reject { get; }
        /// <summary>
        /// The handler passes true here when it issues its own reconciliation commands.
        /// </summary>
        public TryExecuteCoreDelegate TryExecuteCore { get; }
        /// <summary>
        /// Receives the complete new state and a message. When the result's Accepted is false, the
        /// handler returns that result and does nothing further.
        /// </summary>
        public System.Func<Model.Release1StoryState, string, Release1StoryRuntimeCommandResult> PersistState { get; }
    }
}
