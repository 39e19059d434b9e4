/*
 * Checks a story command against the current story state and, when it fits, returns a new state
 * with one mission record changed, the revision raised by one and the command's receipt added. The
 * input state is never assigned to; each change is built with `with` expressions and new arrays.
 * Apply checks the command's fields, player, correlation and receipt before it looks at the
 * mission. It then finds the mission by its catalog position and checks the attempt. A switch on
 * the transition kind then either sets a refusal, returns an invalid-command result at once, or
 * builds the moved record, and From does the moves that have one source state and one target
 * state.
 */
namespace OrganizedCrime.Model;

/// <summary>
/// Outcome of one story transition. A refused transition carries no state and names its reason;
/// an idempotent replay is accepted with the state unchanged.
/// </summary>
public sealed record Release1StoryTransitionResult(
    bool Accepted,
    bool Idempotent,
    Release1StoryState? State,
    Release1StoryTransitionRejectReason RejectReason,
    string Message)
{
    /// <summary>
    /// A refusal always has Accepted and Idempotent false and State null, so a caller can read only
    /// the reason and the message.
    /// </summary>
    internal static Release1StoryTransitionResult Reject(Release1StoryTransitionRejectReason reason, string message) =>
        new(false, false, null, reason, message);
}

/// <summary>
/// The story's state machine. Missions open one after another in catalog order, each going from
/// Locked through Offered (or Deferred and reoffered), Accepted and Active to Satisfied; an
/// abandoned or failed mission can be made good, and a failed make-good leaves a recovery. Every
/// step that starts a new assignment (reoffer, make-good offer, failed make-good or recovery)
/// moves the mission to its next attempt, so no two assignments share an attempt.
/// </summary>
public static class Release1StoryTransitions
{
    /// <summary>
    /// Only this mission takes the recognition and introduction steps, and index 0 is the only
    /// mission whose offer waits on recognition.
    /// </summary>
    private const string EntryMission = "release1.small-courtesy";
    /// <summary>
    /// Only this mission still takes commands once Satisfied, and only it takes the Chief payment
    /// and protection receipts.
    /// </summary>
    private const string ChiefMission = "release1.chief-campbell";

    public static Release1StoryTransitionResult Apply(Release1StoryState state, Release1StoryCommand command)
    {
        // A null state is returned as a MissingState refusal and does not throw.
        if (state is null) return Release1StoryTransitionResult.Reject(Release1StoryTransitionRejectReason.MissingState, "Story state was absent.");
        // Attempts count from 1. An undefined kind, such as an integer cast to the enum, is
        // refused here because otherwise it would match no case in the switch below and be
        // accepted with only a receipt added.
        if (command is null
            || string.IsNullOrWhiteSpace(command.PlayerId)
            || string.IsNullOrWhiteSpace(command.MissionKey)
            || string.IsNullOrWhiteSpace(command.ReceiptId)
            || command.Attempt < 1
            || !Enum.IsDefined(command.TransitionKind))
            return Release1StoryTransitionResult.Reject(Release1StoryTransitionRejectReason.InvalidCommand, "Story command was incomplete.");
        // The comparison is ordinal, so player ids that differ only in case count as different
        // players.
        if (!string.Equals(command.PlayerId, state.PlayerId, StringComparison.Ordinal))
            return Release1StoryTransitionResult.Reject(Release1StoryTransitionRejectReason.InvalidCommand, "Story command belonged to another player.");
        if (string.IsNullOrWhiteSpace(command.CorrelationId))
            return Release1StoryTransitionResult.Reject(Release1StoryTransitionRejectReason.InvalidCorrelation, "Story command had no correlation.");
        // The expected correlation is rebuilt from the command's own player, mission, attempt,
        // kind and receipt, so a correlation built for any other step is refused.
        var expected = Release1LogicalCorrelation.Create(command.PlayerId, command.MissionKey, command.Attempt, command.TransitionKind, command.ReceiptId).Value;
        if (!string.Equals(command.CorrelationId, expected, StringComparison.Ordinal))
            return Release1StoryTransitionResult.Reject(Release1StoryTransitionRejectReason.CorrelationMismatch, "Story command correlation did not match its step.");

        // A receipt already on file is either this very step again, which changes nothing, or a
        // different step reusing the receipt, which is refused.
        var receipt = new Release1StoryReceipt(command.ReceiptId, command.CorrelationId, command.MissionKey, command.Attempt, command.TransitionKind);
        // Receipts are matched by id alone, with an ordinal comparison, before any mission or
        // attempt check is made.
        var stored = state.Receipts.FirstOrDefault(candidate => string.Equals(candidate.ReceiptId, command.ReceiptId, StringComparison.Ordinal));
        if (stored is not null)
        {
            // A replay returns the given state object unchanged, with no revision bump and no
            // second receipt. Because this check runs before the attempt and state checks, an old
            // step can still be replayed after the mission has moved past it.
            return stored == receipt
                ? new Release1StoryTransitionResult(true, true, state, Release1StoryTransitionRejectReason.None, $"{command.TransitionKind} was already applied.")
                : Release1StoryTransitionResult.Reject(Release1StoryTransitionRejectReason.DuplicateReceipt, "Story receipt was already used by another step.");
        }

        // The catalog position also indexes state.Missions, and the story codec only loads files
        // whose missions match the catalog keys in order.
        var index = Release1MissionCatalog.IndexOf(command.MissionKey);
        if (index < 0) return Release1StoryTransitionResult.Reject(Release1StoryTransitionRejectReason.UnknownMission, $"Mission {command.MissionKey} is not in the catalog.");
        var mission = state.Missions[index];
        // A command must carry the mission's current attempt. For example, a mission at attempt 1
        // that is deferred and then reoffered moves to attempt 2, and an acceptance that still
        // carries attempt 1 is then refused as WrongAttempt.
        if (command.Attempt != mission.Attempt)
            return Release1StoryTransitionResult.Reject(Release1StoryTransitionRejectReason.WrongAttempt, $"{command.MissionKey} is at attempt {mission.Attempt}, not {command.Attempt}.");
        // The Chief's mission gets past this check so it can take payment receipts. Its other
        // kinds are still refused below by their own state checks.
        if (mission.State == Release1MissionState.Satisfied && command.MissionKey != ChiefMission)
            return Release1StoryTransitionResult.Reject(Release1StoryTransitionRejectReason.TerminalState, $"{command.MissionKey} is already satisfied.");

        // The switch sets at most one of three things: next, when only story-level fields change;
        // moved, when the mission record changes; or refusal, whose reason stays WrongState unless
        // a case sets another.
        var next = state;
        Release1MissionRecord? moved = null;
        string? refusal = null;
        var reason = Release1StoryTransitionRejectReason.WrongState;
        switch (command.TransitionKind)
        {
            case Release1TransitionKind.Release1Recognized:
                if (command.MissionKey != EntryMission) return Invalid("Recognition belongs to the entry mission.");
                // A second recognition carrying a new receipt is refused, so the flag is set only
                // once.
                if (state.Recognized) refusal = "The story was already recognized.";
                else next = state with { Recognized = true };
                break;
            case Release1TransitionKind.IntroAccepted:
            case Release1TransitionKind.IntroDeferred:
                if (command.MissionKey != EntryMission) return Invalid("The introduction belongs to the entry mission.");
                // The introduction can be deferred more than once and accepted after a deferral.
                // Only an accepted introduction is final.
                if (!state.Recognized) { reason = Release1StoryTransitionRejectReason.MissingRecognitionReceipt; refusal = "The story was not recognized yet."; }
                else if (state.Relationship == Release1RelationshipState.Accepted) refusal = "The introduction was already accepted.";
                else next = state with
                {
                    Relationship = command.TransitionKind == Release1TransitionKind.IntroAccepted
                        ? Release1RelationshipState.Accepted
                        : Release1RelationshipState.Deferred
                };
                break;
            case Release1TransitionKind.MissionOffered:
                // Missions open in catalog order. Index 0 waits on recognition, and a mission at
                // index 2, for example, can be offered only once Missions[1] is Satisfied.
                if (mission.State != Release1MissionState.Locked) refusal = $"{command.MissionKey} was not locked.";
                else if (index == 0 && !state.Recognized) { reason = Release1StoryTransitionRejectReason.MissingRecognitionReceipt; refusal = "The story was not recognized yet."; }
                else if (index > 0 && state.Missions[index - 1].State != Release1MissionState.Satisfied) refusal = $"{state.Missions[index - 1].MissionKey} is not satisfied yet.";
                else moved = mission with { State = Release1MissionState.Offered };
                break;
            case Release1TransitionKind.MissionDeferred:
                moved = From(mission, Release1MissionState.Offered, Release1MissionState.Deferred, ref refusal);
                break;
            case Release1TransitionKind.MissionReoffered:
                // A reoffer starts a new assignment, so the attempt goes up by one.
                moved = From(mission, Release1MissionState.Deferred, Release1MissionState.Offered, ref refusal, nextAttempt: true);
                break;
            case Release1TransitionKind.MissionAccepted:
                // The terms version is checked only for being present and is not stored. A missing
                // one is reported as InvalidTerms even when the mission is also in the wrong
                // state.
                if (string.IsNullOrWhiteSpace(command.TermsVersion)) { reason = Release1StoryTransitionRejectReason.InvalidTerms; refusal = "An acceptance carried no terms."; }
                else moved = From(mission, Release1MissionState.Offered, Release1MissionState.Accepted, ref refusal);
                break;
            case Release1TransitionKind.MissionActivated:
                moved = From(mission, Release1MissionState.Accepted, Release1MissionState.Active, ref refusal);
                break;
            case Release1TransitionKind.MissionCompleted:
                // Completion is allowed from any of the three active states and keeps the attempt.
                // An OnTime timing gives the OnTime outcome, and any other non-null timing gives
                // Late.
                if (mission.State is not (Release1MissionState.Active or Release1MissionState.MakeGoodActive or Release1MissionState.RecoveryActive))
                    refusal = $"{command.MissionKey} was not active.";
                else if (command.CompletionTiming is null) { reason = Release1StoryTransitionRejectReason.MissingCompletionTiming; refusal = "A completion carried no timing."; }
                else moved = mission with
                {
                    State = Release1MissionState.Satisfied,
                    Outcome = command.CompletionTiming == Release1CompletionTiming.OnTime ? Release1MissionOutcome.OnTime : Release1MissionOutcome.Late
                };
                break;
            case Release1TransitionKind.MissionAbandoned:
            case Release1TransitionKind.RequiredFailure:
                // Both kinds need plain Active, not the make-good or recovery active states. Both
                // end in Abandoned with a standard make-good and differ only in the outcome they
                // record.
                moved = From(mission, Release1MissionState.Active, Release1MissionState.Abandoned, ref refusal);
                // From returns null on a refusal, so the outcome is set only on a real move and
                // the refusal is kept.
                moved = moved is null ? null : moved with
                {
                    Outcome = command.TransitionKind == Release1TransitionKind.MissionAbandoned ? Release1MissionOutcome.Abandoned : Release1MissionOutcome.RequiredFailure,
                    RecoveryMode = Release1RecoveryMode.StandardMakeGood
                };
                break;
            case Release1TransitionKind.MakeGoodOffered:
                // For example, a mission abandoned at attempt 1 is offered its make-good at
                // attempt 2.
                moved = From(mission, Release1MissionState.Abandoned, Release1MissionState.MakeGoodOffered, ref refusal, nextAttempt: true);
                break;
            case Release1TransitionKind.MakeGoodDeferred:
                // A put-off make-good keeps its offer and attempt; it is offered again on the next load.
                moved = From(mission, Release1MissionState.MakeGoodOffered, Release1MissionState.MakeGoodOffered, ref refusal);
                break;
            case Release1TransitionKind.MakeGoodAccepted:
                moved = From(mission, Release1MissionState.MakeGoodOffered, Release1MissionState.MakeGoodActive, ref refusal);
                break;
            case Release1TransitionKind.MakeGoodFailed:
                // A failed make-good opens a guaranteed recovery at the next attempt: a make-good
                // failing at attempt 2 makes recovery available at attempt 3.
                moved = From(mission, Release1MissionState.MakeGoodActive, Release1MissionState.RecoveryAvailable, ref refusal, nextAttempt: true);
                moved = moved is null ? null : moved with { Outcome = Release1MissionOutcome.MakeGoodFailure, RecoveryMode = Release1RecoveryMode.GuaranteedRecovery };
                break;
            case Release1TransitionKind.RecoveryAccepted:
                moved = From(mission, Release1MissionState.RecoveryAvailable, Release1MissionState.RecoveryActive, ref refusal);
                break;
            case Release1TransitionKind.RecoveryFailed:
                // Each failed recovery returns the mission to RecoveryAvailable at the next
                // attempt, for example attempt 3 to attempt 4. Nothing here limits how many times
                // this can happen.
                moved = From(mission, Release1MissionState.RecoveryActive, Release1MissionState.RecoveryAvailable, ref refusal, nextAttempt: true);
                moved = moved is null ? null : moved with { Outcome = Release1MissionOutcome.RecoveryFailure };
                break;
            case Release1TransitionKind.ChiefPaymentAccepted:
            case Release1TransitionKind.ChiefProtectionAccepted:
                // The Chief's ledger keeps its own state; the story only keeps the receipt, once
                // the Chief has been offered.
                if (command.MissionKey != ChiefMission) return Invalid("Chief payments belong to the Chief's mission.");
                // Any state other than Locked, Satisfied included, accepts these receipts. Moved
                // stays null, so only the receipt list and the revision change.
                if (mission.State == Release1MissionState.Locked) refusal = "Chief Campbell has not been met yet.";
                break;
        }

        // A refusal returns before any change, so no receipt is recorded and the same receipt id
        // can be used again later.
        if (refusal is not null) return Release1StoryTransitionResult.Reject(reason, refusal);
        if (moved is not null)
        {
            // Only the record at the catalog index is replaced, and the result goes into a new
            // array.
            next = next with { Missions = next.Missions.Select((record, at) => at == index ? moved : record).ToArray() };
        }

        // The revision rises by one for every accepted step that is not a replay, including steps
        // that change nothing but the receipt list.
        next = next with { Revision = state.Revision + 1, Receipts = state.Receipts.Append(receipt).ToArray() };
        return new Release1StoryTransitionResult(true, false, next, Release1StoryTransitionRejectReason.None, $"{command.MissionKey} {command.TransitionKind} was applied.");

        // Used for commands whose kind belongs to a different mission. These are reported as
        // InvalidCommand and not as a wrong state.
        static Release1StoryTransitionResult Invalid(string message) =>
            Release1StoryTransitionResult.Reject(Release1StoryTransitionRejectReason.InvalidCommand, message);
    }

    /// <summary>
    /// Returns null and fills refusal when the mission is not in the required state. Otherwise it
    /// returns a copy in the target state, with the attempt raised by one when nextAttempt is set.
    /// Outcome and RecoveryMode are copied unchanged, so callers set them afterwards.
    /// </summary>
    private static Release1MissionRecord? From(
        Release1MissionRecord mission,
        Release1MissionState required,
        Release1MissionState target,
        ref string? refusal,
        bool nextAttempt = false)
    {
        if (mission.State != required)
        {
            refusal = $"{mission.MissionKey} was {mission.State}, not {required}.";
            return null;
        }

        return mission with { State = target, Attempt = nextAttempt ? mission.Attempt + 1 : mission.Attempt };
    }
}
