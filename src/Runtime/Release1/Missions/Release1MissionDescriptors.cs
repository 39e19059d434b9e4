/*
 * Static descriptor tables for the Release 1 missions: six assignment descriptors (Small Courtesy,
 * Wrong Address, Room With No Name, Short Notice, Keep the Lights Off, The Envelope) and five
 * progress descriptors, one for each of these except Small Courtesy. Each descriptor is built from
 * lambdas over an immutable state record. Readers pick a mission's array or progress slot, and
 * writers return a fresh copy through a `with` expression. The progress writers also bump
 * `Revision` and check that an assignment exists for the same attempt. Generic descriptor types
 * consume these lambdas, so adding a mission means one more field here plus the matching state
 * members.
 */
using System.Linq;

namespace OrganizedCrime.Runtime.Release1.Missions
{
    /// <summary>
    /// Holds only static readonly fields, initialised once in declaration order. No field reads
    /// another, so that order has no effect on the values.
    /// </summary>
    internal static class Release1MissionDescriptors
    {
        /// <summary>
        /// Lambdas in order: read the mission's assignment array; append by copying the state with
        /// a new array (`Append(...).ToArray()`), leaving the old state and array untouched;
        /// validate; extract key, attempt, mode and authorization correlation id. Then map mode to
        /// a transition kind, where Primary gives MissionAccepted, MakeGood gives MakeGoodAccepted,
        /// Recovery gives RecoveryAccepted, and any other enum value gives null. Finally flag
        /// Primary, and compare with `==`. The last lambda ignores its argument and returns null,
        /// unlike the other five descriptors, which build a message naming the attempt.
        /// </summary>
        internal static readonly Release1MissionDescriptor<Model.Release1SmallCourtesyAssignment, Model.Release1SmallCourtesyAssignmentMode> SmallCourtesy =
            new(
                "release1.small-courtesy",
                "Small Courtesy",
                "small-courtesy-v1",
                "small-courtesy-activate-v1-a",
                "small-courtesy-reoffer-v1-a",
                state => state.SmallCourtesyAssignments,
                (state, assignment) => state with
                {
                    SmallCourtesyAssignments = state.SmallCourtesyAssignments.Append(assignment).ToArray()
                },
                assignment => assignment.Validate(),
                assignment => assignment.MissionKey,
                assignment => assignment.Attempt,
                assignment => assignment.Mode,
                assignment => assignment.AuthorizationCorrelationId,
                mode => mode switch
                {
                    Model.Release1SmallCourtesyAssignmentMode.Primary => Model.Release1TransitionKind.MissionAccepted,
                    Model.Release1SmallCourtesyAssignmentMode.MakeGood => Model.Release1TransitionKind.MakeGoodAccepted,
                    Model.Release1SmallCourtesyAssignmentMode.Recovery => Model.Release1TransitionKind.RecoveryAccepted,
                    _ => null
                },
                mode => mode == Model.Release1SmallCourtesyAssignmentMode.Primary,
                (left, right) => left == right,
                _ => null);

        /// <summary>
        /// Same shape as Small Courtesy, bound to `WrongAddressAssignments`. The final lambda turns
        /// an attempt number into a text message. For attempt 3 it yields "Wrong Address mission
        /// was Accepted on load but attempt 3 had no assignment on file."
        /// </summary>
        internal static readonly Release1MissionDescriptor<Model.Release1WrongAddressAssignment, Model.Release1WrongAddressAssignmentMode> WrongAddress =
            new(
                "release1.wrong-address",
                "Wrong Address",
                "wrong-address-v1",
                "wrong-address-activate-v1-a",
                "wrong-address-reoffer-v1-a",
                state => state.WrongAddressAssignments,
                (state, assignment) => state with
                {
                    WrongAddressAssignments = state.WrongAddressAssignments.Append(assignment).ToArray()
                },
                assignment => assignment.Validate(),
                assignment => assignment.MissionKey,
                assignment => assignment.Attempt,
                assignment => assignment.Mode,
                assignment => assignment.AuthorizationCorrelationId,
                mode => mode switch
                {
                    Model.Release1WrongAddressAssignmentMode.Primary => Model.Release1TransitionKind.MissionAccepted,
                    Model.Release1WrongAddressAssignmentMode.MakeGood => Model.Release1TransitionKind.MakeGoodAccepted,
                    Model.Release1WrongAddressAssignmentMode.Recovery => Model.Release1TransitionKind.RecoveryAccepted,
                    _ => null
                },
                mode => mode == Model.Release1WrongAddressAssignmentMode.Primary,
                (left, right) => left == right,
                attempt => $"Wrong Address mission was Accepted on load but attempt {attempt} had no assignment on file.");

        /// <summary>
        /// Room With No Name descriptor, reading and appending `RoomWithNoNameAssignments`. Because
        /// the appender rebuilds the array with `ToArray`, each append copies every existing
        /// element. The mode switch maps to the same three transition kinds as the other missions.
        /// </summary>
        internal static readonly Release1MissionDescriptor<Model.Release1RoomWithNoNameAssignment, Model.Release1RoomWithNoNameAssignmentMode> RoomWithNoName =
            new(
                "release1.room-with-no-name",
                "Room With No Name",
                "room-with-no-name-v1",
                "room-with-no-name-activate-v1-a",
                "room-with-no-name-reoffer-v1-a",
                state => state.RoomWithNoNameAssignments,
                (state, assignment) => state with
                {
                    RoomWithNoNameAssignments = state.RoomWithNoNameAssignments.Append(assignment).ToArray()
                },
                assignment => assignment.Validate(),
                assignment => assignment.MissionKey,
                assignment => assignment.Attempt,
                assignment => assignment.Mode,
                assignment => assignment.AuthorizationCorrelationId,
                mode => mode switch
                {
                    Model.Release1RoomWithNoNameAssignmentMode.Primary => Model.Release1TransitionKind.MissionAccepted,
                    Model.Release1RoomWithNoNameAssignmentMode.MakeGood => Model.Release1TransitionKind.MakeGoodAccepted,
                    Model.Release1RoomWithNoNameAssignmentMode.Recovery => Model.Release1TransitionKind.RecoveryAccepted,
                    _ => null
                },
                mode => mode == Model.Release1RoomWithNoNameAssignmentMode.Primary,
                (left, right) => left == right,
                attempt => $"Room With No Name mission was Accepted on load but attempt {attempt} had no assignment on file.");

        /// <summary>
        /// Short Notice descriptor over `ShortNoticeAssignments`. Only the `Primary` mode makes the
        /// primary-mode lambda return true; MakeGood and Recovery return false but still map to
        /// their own transition kinds.
        /// </summary>
        internal static readonly Release1MissionDescriptor<Model.Release1ShortNoticeAssignment, Model.Release1ShortNoticeAssignmentMode> ShortNotice =
            new(
                "release1.short-notice",
                "Short Notice",
                "short-notice-v1",
                "short-notice-activate-v1-a",
                "short-notice-reoffer-v1-a",
                state => state.ShortNoticeAssignments,
                (state, assignment) => state with
                {
                    ShortNoticeAssignments = state.ShortNoticeAssignments.Append(assignment).ToArray()
                },
                assignment => assignment.Validate(),
                assignment => assignment.MissionKey,
                assignment => assignment.Attempt,
                assignment => assignment.Mode,
                assignment => assignment.AuthorizationCorrelationId,
                mode => mode switch
                {
                    Model.Release1ShortNoticeAssignmentMode.Primary => Model.Release1TransitionKind.MissionAccepted,
                    Model.Release1ShortNoticeAssignmentMode.MakeGood => Model.Release1TransitionKind.MakeGoodAccepted,
                    Model.Release1ShortNoticeAssignmentMode.Recovery => Model.Release1TransitionKind.RecoveryAccepted,
                    _ => null
                },
                mode => mode == Model.Release1ShortNoticeAssignmentMode.Primary,
                (left, right) => left == right,
                attempt => $"Short Notice mission was Accepted on load but attempt {attempt} had no assignment on file.");

        /// <summary>
        /// Keep the Lights Off descriptor over `KeepTheLightsOffAssignments`. Its display name
        /// keeps the lower-case "the", and the missing-assignment message repeats that spelling.
        /// </summary>
        internal static readonly Release1MissionDescriptor<Model.Release1KeepTheLightsOffAssignment, Model.Release1KeepTheLightsOffAssignmentMode> KeepTheLightsOff =
            new(
                "release1.keep-the-lights-off",
                "Keep the Lights Off",
                "keep-the-lights-off-v1",
                "keep-the-lights-off-activate-v1-a",
                "keep-the-lights-off-reoffer-v1-a",
                state => state.KeepTheLightsOffAssignments,
                (state, assignment) => state with
                {
                    KeepTheLightsOffAssignments = state.KeepTheLightsOffAssignments.Append(assignment).ToArray()
                },
                assignment => assignment.Validate(),
                assignment => assignment.MissionKey,
                assignment => assignment.Attempt,
                assignment => assignment.Mode,
                assignment => assignment.AuthorizationCorrelationId,
                mode => mode switch
                {
                    Model.Release1KeepTheLightsOffAssignmentMode.Primary => Model.Release1TransitionKind.MissionAccepted,
                    Model.Release1KeepTheLightsOffAssignmentMode.MakeGood => Model.Release1TransitionKind.MakeGoodAccepted,
                    Model.Release1KeepTheLightsOffAssignmentMode.Recovery => Model.Release1TransitionKind.RecoveryAccepted,
                    _ => null
                },
                mode => mode == Model.Release1KeepTheLightsOffAssignmentMode.Primary,
                (left, right) => left == right,
                attempt => $"Keep the Lights Off mission was Accepted on load but attempt {attempt} had no assignment on file.");

        /// <summary>
        /// The Envelope descriptor over `TheEnvelopeAssignments`. The equality lambda uses the
        /// assignment type's `==` operator, so it compares however that type defines `==`.
        /// </summary>
        internal static readonly Release1MissionDescriptor<Model.Release1TheEnvelopeAssignment, Model.Release1TheEnvelopeAssignmentMode> TheEnvelope =
            new(
                "release1.the-envelope",
                "The Envelope",
                "the-envelope-v1",
                "the-envelope-activate-v1-a",
                "the-envelope-reoffer-v1-a",
                state => state.TheEnvelopeAssignments,
                (state, assignment) => state with
                {
                    TheEnvelopeAssignments = state.TheEnvelopeAssignments.Append(assignment).ToArray()
                },
                assignment => assignment.Validate(),
                assignment => assignment.MissionKey,
                assignment => assignment.Attempt,
                assignment => assignment.Mode,
                assignment => assignment.AuthorizationCorrelationId,
                mode => mode switch
                {
                    Model.Release1TheEnvelopeAssignmentMode.Primary => Model.Release1TransitionKind.MissionAccepted,
                    Model.Release1TheEnvelopeAssignmentMode.MakeGood => Model.Release1TransitionKind.MakeGoodAccepted,
                    Model.Release1TheEnvelopeAssignmentMode.Recovery => Model.Release1TransitionKind.RecoveryAccepted,
                    _ => null
                },
                mode => mode == Model.Release1TheEnvelopeAssignmentMode.Primary,
                (left, right) => left == right,
                attempt => $"The Envelope mission was Accepted on load but attempt {attempt} had no assignment on file.");

        /// <summary>
        /// Progress lambdas in order: read `RoomWithNoNameProgress`; write it while raising
        /// `Revision` by one in the same `with` copy; require an assignment whose `Attempt` equals
        /// the incoming progress's attempt; validate; extract attempt; check for regression;
        /// compare with `==`. Since `&amp;&amp;` binds tighter than `?:`, the four implications
        /// together form the condition: a flag set in `existing` must stay set in `next`. For
        /// example, existing {Staged=true, Custody=false} to next {Staged=true, Custody=true}
        /// passes and returns null. Staged going true to false returns the error text.
        /// </summary>
        internal static readonly Release1MissionProgressDescriptor<Model.Release1RoomWithNoNameProgress> RoomWithNoNameProgress =
            new(
                "Room With No Name",
                state => state.RoomWithNoNameProgress,
                (state, progress) => state with
                {
                    RoomWithNoNameProgress = progress,
                    Revision = state.Revision + 1
                },
                (state, next) => state.RoomWithNoNameAssignments.Any(assignment => assignment.Attempt == next.Attempt),
                next => next.Validate(),
                progress => progress.Attempt,
                (existing, next) => (!existing.Staged || next.Staged)
                    && (!existing.Custody || next.Custody)
                    && (!existing.Stowed || next.Stowed)
                    && (!existing.HoldSatisfied || next.HoldSatisfied)
                        ? null
                        : "Room With No Name progress flags cannot regress within an attempt.",
                (left, right) => left == right);

        /// <summary>
        /// Wrong Address progress allows every change except `Staged` going from true to false.
        /// False to true, or unchanged, returns null. The assignment-existence check scans
        /// `WrongAddressAssignments` with `Any`, so an empty array always fails it.
        /// </summary>
        internal static readonly Release1MissionProgressDescriptor<Model.Release1WrongAddressProgress> WrongAddressProgress =
            new(
                "Wrong Address",
                state => state.WrongAddressProgress,
                (state, progress) => state with
                {
                    WrongAddressProgress = progress,
                    Revision = state.Revision + 1
                },
                (state, next) => state.WrongAddressAssignments.Any(assignment => assignment.Attempt == next.Attempt),
                next => next.Validate(),
                progress => progress.Attempt,
                (existing, next) => existing.Staged && !next.Staged
                    ? "Wrong Address staging cannot be withdrawn within an attempt."
                    : null,
                (left, right) => left == right);

        /// <summary>
        /// Short Notice progress guards only `SpreadNoticed`: true in the existing record with
        /// false in the next yields the message. All other field changes pass this check and rely
        /// on `Validate` instead.
        /// </summary>
        internal static readonly Release1MissionProgressDescriptor<Model.Release1ShortNoticeProgress> ShortNoticeProgress =
            new(
                "Short Notice",
                state => state.ShortNoticeProgress,
                (state, progress) => state with
                {
                    ShortNoticeProgress = progress,
                    Revision = state.Revision + 1
                },
                (state, next) => state.ShortNoticeAssignments.Any(assignment => assignment.Attempt == next.Attempt),
                next => next.Validate(),
                progress => progress.Attempt,
                (existing, next) => existing.SpreadNoticed && !next.SpreadNoticed
                    ? "Short Notice spread notice cannot be withdrawn within an attempt."
                    : null,
                (left, right) => left == right);

        /// <summary>
        /// Keep the Lights Off progress guards `ClearConfirmedAtGameMinutes` by nullness only.
        /// Going from a value to null is rejected. Going from null to a value, or from one minute
        /// value to another, returns null. For example, 120 to 135 passes and 120 to null fails.
        /// </summary>
        internal static readonly Release1MissionProgressDescriptor<Model.Release1KeepTheLightsOffProgress> KeepTheLightsOffProgress =
            new(
                "Keep the Lights Off",
                state => state.KeepTheLightsOffProgress,
                (state, progress) => state with
                {
                    KeepTheLightsOffProgress = progress,
                    Revision = state.Revision + 1
                },
                (state, next) => state.KeepTheLightsOffAssignments.Any(assignment => assignment.Attempt == next.Attempt),
                next => next.Validate(),
                progress => progress.Attempt,
                (existing, next) => existing.ClearConfirmedAtGameMinutes is not null && next.ClearConfirmedAtGameMinutes is null
                    ? "Keep the Lights Off clear confirmation cannot be withdrawn within an attempt."
                    : null,
                (left, right) => left == right);

        /// <summary>
        /// The Envelope progress uses the same `SpreadNoticed` rule as Short Notice, with its own
        /// message text. Its writer raises `Revision` by one, as every progress writer here does.
        /// </summary>
        internal static readonly Release1MissionProgressDescriptor<Model.Release1TheEnvelopeProgress> TheEnvelopeProgress =
            new(
                "The Envelope",
                state => state.TheEnvelopeProgress,
                (state, progress) => state with
                {
                    TheEnvelopeProgress = progress,
                    Revision = state.Revision + 1
                },
                (state, next) => state.TheEnvelopeAssignments.Any(assignment => assignment.Attempt == next.Attempt),
                next => next.Validate(),
                progress => progress.Attempt,
                (existing, next) => existing.SpreadNoticed && !next.SpreadNoticed
                    ? "The Envelope spread notice cannot be withdrawn within an attempt."
                    : null,
                (left, right) => left == right);
    }
}
