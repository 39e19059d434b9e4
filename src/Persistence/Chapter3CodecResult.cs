/*
 * Represents the outcome of a codec operation as an immutable record with a success flag, failure
 * reason and message, created through two factory methods.
 */
namespace OrganizedCrime.Persistence
{
    public sealed record Chapter3CodecResult(bool Succeeded, Chapter3CodecFailureReason Reason, string Message)
    {
        public static Chapter3CodecResult Success()
        {
            // A success always carries the None reason and an empty, non-null message.
            return new Chapter3CodecResult(true, Chapter3CodecFailureReason.None, string.Empty);
        }

        public static Chapter3CodecResult Failure(Chapter3CodecFailureReason reason, string message)
        {
            // Failure does not check that the reason is something other than None.
            return new Chapter3CodecResult(false, reason, message);
        }
    }
}
