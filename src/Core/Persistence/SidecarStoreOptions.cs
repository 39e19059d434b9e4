/*
 * Holds the exception policy and the delegates that create, decode, validate, merge and encode
 * envelopes.
 */
namespace OrganizedCrime.Core.Persistence
{
    public sealed class SidecarStoreOptions<TEnvelope> where TEnvelope : class
    {
        public SidecarExceptionPolicy ExceptionPolicy { get; set; }

        /// <summary>
        /// Each delegate starts as null with the warning suppressed and stays null until assigned.
        /// </summary>
        public Func<TEnvelope> CreateEmpty { get; set; } = null!;

        public Func<string, SidecarDecodeOutcome<TEnvelope>> Deserialize { get; set; } = null!;

        public Func<TEnvelope, SidecarEncodeOutcome> SerializeForValidation { get; set; } = null!;

        public Func<TEnvelope, TEnvelope, SidecarMergeOutcome<TEnvelope>> MergeCurrent { get; set; } = null!;

        public Func<TEnvelope, SidecarEncodeOutcome> SerializeForWrite { get; set; } = null!;
    }
}
