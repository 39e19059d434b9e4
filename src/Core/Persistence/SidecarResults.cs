/*
 * Immutable result records for the decode, encode, merge and update steps. Their factories fill
 * unused text fields with empty strings and leave the payload null or default on failure.
 */
namespace OrganizedCrime.Core.Persistence
{
    public sealed record SidecarUpdateResult<TEnvelope>(bool Succeeded, SidecarUpdateStatus Status, TEnvelope? Envelope, string FailureKind, string Message, SidecarIoFailure IoFailure);

    public sealed record SidecarDecodeOutcome<TEnvelope>(bool Ok, TEnvelope? Envelope, string FailureKind, string Message)
    {
        public static SidecarDecodeOutcome<TEnvelope> Succeeded(TEnvelope envelope) => new(true, envelope, string.Empty, string.Empty);
        /// <summary>
        /// On failure the envelope is left at its default, so callers must check Ok before reading
        /// it.
        /// </summary>
        public static SidecarDecodeOutcome<TEnvelope> Failed(string failureKind, string message) => new(false, default, failureKind, message);
    }

    public sealed record SidecarEncodeOutcome(bool Ok, string? Json, string FailureKind, string Message)
    {
        public static SidecarEncodeOutcome Succeeded(string json) => new(true, json, string.Empty, string.Empty);
        public static SidecarEncodeOutcome Failed(string failureKind, string message) => new(false, null, failureKind, message);
    }

    public sealed record SidecarMergeOutcome<TEnvelope>(bool Proceed, TEnvelope? Envelope, bool Idempotent, string FailureKind, string Message)
    {
        public static SidecarMergeOutcome<TEnvelope> ProceedWith(TEnvelope envelope) => new(true, envelope, false, string.Empty, string.Empty);
        /// <summary>
        /// Hands back the existing envelope with Idempotent set and still lets the caller proceed,
        /// unlike Reject, which sets Proceed to false.
        /// </summary>
        public static SidecarMergeOutcome<TEnvelope> ReplayCurrent(TEnvelope current) => new(true, current, true, string.Empty, string.Empty);
        public static SidecarMergeOutcome<TEnvelope> Reject(string failureKind, string message) => new(false, default, false, failureKind, message);
    }
}
