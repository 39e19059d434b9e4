/*
 * Drives any mission described by a descriptor through acceptance, activation, load-time
 * reconciliation and in-memory progress tracking, using only the shared command context.
 * Acceptance checks an assignment against its command, applies the story transition, appends the
 * assignment to the new state and hands both to a single PersistState call. After that it calls
 * ReconcileAccepted, which issues a MissionActivated command for a primary-mode assignment whose
 * mission is still Accepted. ReconcileOnLoad repeats that activation after a load, or issues
 * MissionReoffered for a Deferred mission. Progress updates replace or append one record per
 * attempt and only change in-memory state.
 */
using System.Linq;

namespace OrganizedCrime.Runtime.Release1.Missions
{
    /// <summary>Generic acceptance, assignment, and progress coordinator for mission implementations.</summary>
    internal sealed class Release1MissionCommandHandler
    {
        private readonly Release1MissionCommandContext _context;

        public Release1MissionCommandHandler(Release1MissionCommandContext context)
        {
            _context = context ?? throw new System.ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned: gate, state present,
        /// assignment valid, assignment matches command, terms version, attempt not already taken
        /// by a different assignment, transition applies, combined state validates, persistence
        /// succeeds.
        /// </summary>
        public Release1StoryRuntimeCommandResult TryExecuteAcceptanceDurably<TAssignment, TMode>(
            Release1MissionDescriptor<TAssignment, TMode> descriptor,
            Model.Release1StoryCommand command,
            TAssignment assignment)
        {
            Release1StoryRuntimeCommandResult gate = _context.CheckStoryCommandGate(command);
            if (gate != null) return gate;
            if (_context.GetState() == null) return _context.Reject(Release1StoryRuntimeRejectReason.Inactive, "Story state was absent.");
            if (assignment == null) return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, descriptor.DisplayName + " assignment was null.");
            try { descriptor.ValidateAssignment(assignment); }
            catch (System.ArgumentException exception) { return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, exception.Message); }
            // A mode that maps to no transition gives null and is rejected. Otherwise the command
            // must target this descriptor's mission, and the assignment must agree with the
            // command on transition kind, mission key, attempt and correlation id.
            System.Nullable<Model.Release1TransitionKind> assignedTransition = descriptor.MapModeToTransition(descriptor.GetMode(assignment));
            if (!assignedTransition.HasValue ||
                command.TransitionKind != assignedTransition.Value ||
                command.MissionKey != descriptor.MissionKey ||
                descriptor.GetMissionKey(assignment) != command.MissionKey ||
                descriptor.GetAttempt(assignment) != command.Attempt ||
                descriptor.GetAuthorizationCorrelationId(assignment) != command.CorrelationId)
                return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, descriptor.DisplayName + " assignment did not match its acceptance command.");
            // Only primary-mode assignments must carry the descriptor's canonical terms version,
            // compared ordinally and case-sensitively. Other modes skip this check.
            if (descriptor.IsPrimaryMode(descriptor.GetMode(assignment)) &&
                !string.Equals(command.TermsVersion, descriptor.TermsVersion, System.StringComparison.Ordinal))
                return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, descriptor.DisplayName + " primary terms version was not canonical.");

            // SingleOrDefault throws if state holds more than one assignment for this attempt, so
            // this relies on at most one assignment per attempt. An identical stored assignment is
            // allowed through, so a retried command can take the idempotent path below.
            TAssignment existing = descriptor.GetAssignments(_context.GetState()).SingleOrDefault(candidate => descriptor.GetAttempt(candidate) == descriptor.GetAttempt(assignment));
            if (existing != null && !descriptor.AssignmentsEqual(existing, assignment))
                return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, descriptor.DisplayName + " attempt already had a different assignment.");
            // Apply works against the current state and returns a new result. Nothing is stored
            // until PersistState succeeds.
            Model.Release1StoryTransitionResult applied = Model.Release1StoryTransitions.Apply(_context.GetState(), command);
            if (!applied.Accepted || applied.State == null) return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, applied.Message);
            // An idempotent result means the transition was already recorded, so the matching
            // assignment must already be stored. It is reused rather than appended again.
            if (applied.Idempotent)
            {
                if (existing == null) return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, "Accepted " + descriptor.DisplayName + " correlation had no atomic assignment.");
                return ReconcileAccepted(descriptor, existing);
            }
            Model.Release1StoryState terminal;
            try
            {
                // The transition and the assignment go to PersistState as one state. An
                // ArgumentException from either the append or Validate becomes a rejection, and
                // nothing is written.
                terminal = descriptor.WithAssignmentAppended(applied.State, assignment);
                terminal.Validate();
            }
            catch (System.ArgumentException exception) { return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, exception.Message); }
            Release1StoryRuntimeCommandResult persisted = _context.PersistState(terminal, descriptor.DisplayName + " acceptance and assignment were persisted atomically.");
            // On a persistence failure, activation is skipped and the persistence result is
            // returned.
            if (!persisted.Accepted) return persisted;
            return ReconcileAccepted(descriptor, assignment);
        }

        /// <summary>
        /// A non-primary mode, or a mission no longer in the Accepted state, gives NoOp with the
        /// current state. This makes repeated calls harmless once activation has happened.
        /// </summary>
        public Release1StoryRuntimeCommandResult ReconcileAccepted<TAssignment, TMode>(
            Release1MissionDescriptor<TAssignment, TMode> descriptor,
            TAssignment assignment)
        {
            if (_context.GetState() == null) return _context.Reject(Release1StoryRuntimeRejectReason.Inactive, "Story state was absent.");
            // The mission record is found by the catalog index of the descriptor's mission key,
            // not by searching.
            Model.Release1MissionRecord mission = _context.GetState().Missions[Model.Release1MissionCatalog.IndexOf(descriptor.MissionKey)];
            if (!descriptor.IsPrimaryMode(descriptor.GetMode(assignment)) ||
                mission.State != Model.Release1MissionState.Accepted)
                return new Release1StoryRuntimeCommandResult(Release1StoryCommandStatus.NoOp, Release1StoryRuntimeRejectReason.None, _context.GetState(), descriptor.DisplayName + " stage was already active.");
            // The receipt id is built only from the prefix and the attempt, written in invariant
            // culture, so attempt 3 gives the prefix followed by "3". Repeated reconciliation of
            // the same attempt therefore produces the same receipt and the same derived
            // correlation.
            string receiptId = descriptor.ActivateReceiptPrefix + mission.Attempt.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Model.Release1StoryCommand activate = new Model.Release1StoryCommand(
                _context.GetActiveContext().SessionEpoch,
                _context.GetActiveContext().LoadEpoch,
                _context.GetActiveContext().PlayerId,
                descriptor.MissionKey,
                mission.Attempt,
                Model.Release1TransitionKind.MissionActivated,
                receiptId,
                Model.Release1LogicalCorrelation.Create(
                    _context.GetActiveContext().PlayerId,
                    descriptor.MissionKey,
                    mission.Attempt,
                    Model.Release1TransitionKind.MissionActivated,
                    receiptId).Value,
                null);
            return _context.TryExecuteCore(activate, true);
        }

        /// <summary>
        /// Returns null when there is nothing to do: no state, a mission that is neither Accepted
        /// nor Deferred, or a missing assignment that the descriptor chooses to ignore.
        /// </summary>
        public Release1StoryRuntimeCommandResult ReconcileOnLoad<TAssignment, TMode>(
            Release1MissionDescriptor<TAssignment, TMode> descriptor)
        {
            if (_context.GetState() == null) return null;
            Model.Release1MissionRecord mission = _context.GetState().Missions[Model.Release1MissionCatalog.IndexOf(descriptor.MissionKey)];
            if (mission.State == Model.Release1MissionState.Accepted)
            {
                // Only a primary-mode assignment for the mission's current attempt can drive
                // activation.
                TAssignment assignment = descriptor.GetAssignments(_context.GetState()).SingleOrDefault(candidate =>
                    descriptor.GetAttempt(candidate) == mission.Attempt && descriptor.IsPrimaryMode(descriptor.GetMode(candidate)));
                if (assignment == null)
                {
                    string missing = descriptor.MissingAssignmentMessage(mission.Attempt);
                    // A null message from the descriptor means a missing assignment is tolerated.
                    // Otherwise it is reported as EffectNotFound.
                    return missing == null ? null : _context.Reject(Release1StoryRuntimeRejectReason.EffectNotFound, missing);
                }
                return ReconcileAccepted(descriptor, assignment);
            }
            if (mission.State != Model.Release1MissionState.Deferred) return null;
            // The receipt uses the next attempt number, so attempt 2 gives the prefix followed by
            // "3". The command itself still carries the current attempt, 2.
            string receiptId = descriptor.ReofferReceiptPrefix + (mission.Attempt + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            Model.Release1StoryCommand command = new Model.Release1StoryCommand(
                _context.GetActiveContext().SessionEpoch,
                _context.GetActiveContext().LoadEpoch,
                _context.GetActiveContext().PlayerId,
                descriptor.MissionKey,
                mission.Attempt,
                Model.Release1TransitionKind.MissionReoffered,
                receiptId,
                Model.Release1LogicalCorrelation.Create(
                    _context.GetActiveContext().PlayerId,
                    descriptor.MissionKey,
                    mission.Attempt,
                    Model.Release1TransitionKind.MissionReoffered,
                    receiptId).Value,
                null);
            return _context.TryExecuteCore(command, true);
        }

        /// <summary>
        /// Uses the presentation gate rather than the story-command gate. It only calls SetState
        /// and never PersistState, so an accepted update lives in memory only.
        /// </summary>
        public Release1StoryRuntimeCommandResult TrySetProgress<TProgress>(
            Release1MissionProgressDescriptor<TProgress> descriptor,
            TProgress next)
        {
            Release1StoryRuntimeCommandResult gate = _context.CheckPresentationMutationGate();
            if (gate != null) return gate;
            if (_context.GetState() == null) return _context.Reject(Release1StoryRuntimeRejectReason.Inactive, "Story state was absent.");
            if (next == null) return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, descriptor.DisplayName + " progress was null.");
            try { descriptor.ValidateProgress(next); }
            catch (System.ArgumentException exception) { return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, exception.Message); }
            // Progress is accepted only for an attempt that already has an assignment.
            if (!descriptor.HasAssignmentForAttempt(_context.GetState(), next))
                return _context.Reject(Release1StoryRuntimeRejectReason.EffectNotFound, descriptor.DisplayName + " progress had no accepted assignment for its attempt.");
            TProgress existing = descriptor.GetProgress(_context.GetState()).SingleOrDefault(progress => descriptor.GetAttempt(progress) == descriptor.GetAttempt(next));
            // Regression is checked before equality. A null from CheckRegression means the change
            // is allowed; any other string becomes the rejection message.
            if (existing != null)
            {
                string regression = descriptor.CheckRegression(existing, next);
                if (regression != null) return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, regression);
            }
            if (existing != null && descriptor.ProgressEqual(existing, next))
                return new Release1StoryRuntimeCommandResult(Release1StoryCommandStatus.NoOp, Release1StoryRuntimeRejectReason.None, _context.GetState(), descriptor.DisplayName + " progress was already recorded.");
            // State is read once, so both branches below build from the same list. A new attempt
            // is appended; an existing attempt is replaced in place, keeping the list order.
            Model.Release1StoryState current = _context.GetState();
            Model.Release1StoryState updated = descriptor.WithProgressList(
                current,
                existing == null
                    ? descriptor.GetProgress(current).Append(next).ToArray()
                    : descriptor.GetProgress(current)
                        .Select(progress => descriptor.GetAttempt(progress) == descriptor.GetAttempt(next) ? next : progress)
                        .ToArray());
            // The whole updated state must validate before it replaces the current one. A failure
            // leaves memory unchanged.
            try { updated.Validate(); }
            catch (System.ArgumentException exception) { return _context.Reject(Release1StoryRuntimeRejectReason.InvalidTransition, exception.Message); }
            _context.SetState(updated);
            return new Release1StoryRuntimeCommandResult(Release1StoryCommandStatus.Accepted, Release1StoryRuntimeRejectReason.None, _context.GetState(), descriptor.DisplayName + " progress was recorded in memory.");
        }
    }
}
