/*
 * Moves Arthur's HQ body onto a spot through a fixed chain of body calls, then reads the placement
 * back to confirm it landed. TryPlace activates the body, disables its agent, holds physics, sets
 * position and yaw and makes it visible. It stops at the first step that does not succeed and
 * returns that step's status. TryRestoreForWalk undoes the agent and physics switches that
 * TryPlace set. Every body call goes through Guarded or GuardedRead, so a thrown exception becomes
 * Ambiguous with its message as the reason.
 */
using System;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Places Arthur inside the Chapter 3 HQ.
    /// </summary>
    public static class Chapter3ArthurHqPlacer
    {
        /// <summary>
        /// Half a metre of tolerance between the requested spot and the one read back.
        /// </summary>
        public const float PlaceToleranceMetres = 0.5f;

        /// <summary>
        /// One mutation. Each step's reason names the step, so a failed place says where it stopped.
        /// </summary>
        public static Chapter3ArthurMutationStatus TryPlace(IChapter3ArthurHqBody body, (float X, float Y, float Z) spot, float yawDegrees, out string reason)
        {
            reason = "the HQ place did not run.";
            if (body is null)
            {
                reason = "the HQ body was not wired up.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }

            // A failing step's own status is returned as is, so the caller can tell Unavailable
            // from Ambiguous, and later steps never run.
            var step = Guarded(body.TryActivateBody, out var stepMessage);
            if (step != Chapter3ArthurMutationStatus.Succeeded)
            {
                reason = $"activate {step}: {stepMessage}";
                return step;
            }

            // The lambdas adapt calls that take arguments to the Step shape Guarded expects.
            step = Guarded((out string r) => body.TrySetAgentEnabled(false, out r), out stepMessage);
            if (step != Chapter3ArthurMutationStatus.Succeeded) { reason = $"agent off {step}: {stepMessage}"; return step; }
            step = Guarded((out string r) => body.TrySetPhysicsHeld(true, out r), out stepMessage);
            if (step != Chapter3ArthurMutationStatus.Succeeded) { reason = $"physics hold {step}: {stepMessage}"; return step; }
            step = Guarded((out string r) => body.TrySetTransform(spot, yawDegrees, out r), out stepMessage);
            if (step != Chapter3ArthurMutationStatus.Succeeded) { reason = $"transform {step}: {stepMessage}"; return step; }
            step = Guarded((out string r) => body.TrySetVisible(true, out r), out stepMessage);
            if (step != Chapter3ArthurMutationStatus.Succeeded) { reason = $"visible {step}: {stepMessage}"; return step; }

            // Read back, so a place that silently did not land is an Ambiguous move and not an in-pocket one.
            var readStatus = GuardedRead(body, out var position, out var agentEnabled, out var readMessage);
            if (readStatus != Chapter3ArthurMutationStatus.Succeeded)
            {
                reason = $"read-back {readStatus}: {readMessage}";
                return readStatus;
            }

            var dx = position.X - spot.X;
            var dy = position.Y - spot.Y;
            var dz = position.Z - spot.Z;
            // Straight-line distance between the requested and read positions; e.g. spot (0,0,0)
            // read back at (0.3,0,0.4) gives 0.5, which passes, while (0.3,0,0.41) gives about
            // 0.508 and yields Ambiguous.
            var error = (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
            // The reason carries both positions and the agent state whichever status follows, so
            // an Ambiguous place still reports how far off it was.
            reason = $"HQ place: requested {Format(spot)}, actual {Format(position)}, agent {(agentEnabled ? "on" : "off")}; {readMessage}";

            // The tolerance is inclusive: exactly 0.5 m still counts.
            return error <= PlaceToleranceMetres
                ? Chapter3ArthurMutationStatus.Succeeded
                : Chapter3ArthurMutationStatus.Ambiguous;
        }

        /// <summary>
        /// The movement restore: agent on first, then physics released.
        /// </summary>
        public static Chapter3ArthurMutationStatus TryRestoreForWalk(IChapter3ArthurHqBody body, out string reason)
        {
            reason = "the movement restore did not run.";
            if (body is null)
            {
                reason = "the HQ body was not wired up.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }

            // If turning the agent on fails, physics is never released here, and the reason names
            // the agent step.
            var step = Guarded((out string r) => body.TrySetAgentEnabled(true, out r), out var stepMessage);
            if (step != Chapter3ArthurMutationStatus.Succeeded) { reason = $"agent on {step}: {stepMessage}"; return step; }
            step = Guarded((out string r) => body.TrySetPhysicsHeld(false, out r), out stepMessage);
            if (step != Chapter3ArthurMutationStatus.Succeeded) { reason = $"physics restore {step}: {stepMessage}"; return step; }

            reason = "movement restored for the walk: agent on, physics restored.";
            return Chapter3ArthurMutationStatus.Succeeded;
        }

        public static Chapter3ArthurMutationStatus TryFacePlayer(IChapter3ArthurHqBody body, out string reason)
        {
            reason = "the HQ face did not run.";
            if (body is null)
            {
                reason = "the HQ body was not wired up.";
                return Chapter3ArthurMutationStatus.Unavailable;
            }

            // The body's own message, or the exception text, is returned without a step prefix,
            // unlike the place and restore chains.
            return Guarded(body.TryFacePlayerDirect, out reason);
        }

        private static string Format((float X, float Y, float Z) point) => $"({point.X:0.00}, {point.Y:0.00}, {point.Z:0.00})";

        /// <summary>
        /// Every step runs through here, so a thrown game call becomes Ambiguous with the reason
        /// kept instead of escaping.
        /// </summary>
        private static Chapter3ArthurMutationStatus Guarded(Step step, out string reason)
        {
            reason = "the HQ body step did not run.";
            try
            {
                // The step writes reason directly; if it throws, the catch overwrites whatever it
                // had set.
                return step(out reason);
            }
            catch (Exception exception)
            {
                // Only the exception's type name and message are kept; the stack trace is dropped.
                reason = "threw " + exception.GetType().Name + ": " + exception.Message;
                return Chapter3ArthurMutationStatus.Ambiguous;
            }
        }

        private static Chapter3ArthurMutationStatus GuardedRead(IChapter3ArthurHqBody body, out (float X, float Y, float Z) position, out bool agentEnabled, out string reason)
        {
            // TryPlace returns before using these whenever the status is not Succeeded, so these
            // defaults never feed the distance check.
            position = (0f, 0f, 0f);
            agentEnabled = true;
            reason = "the HQ body step did not run.";
            try
            {
                return body.TryReadPlacement(out position, out agentEnabled, out reason);
            }
            catch (Exception exception)
            {
                reason = "threw " + exception.GetType().Name + ": " + exception.Message;
                return Chapter3ArthurMutationStatus.Ambiguous;
            }
        }

        /// <summary>
        /// Matches the body's Try methods, so they pass as method groups or one-line lambdas.
        /// </summary>
        private delegate Chapter3ArthurMutationStatus Step(out string reason);
    }
}
