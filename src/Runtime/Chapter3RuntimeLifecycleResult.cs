/*
 * Carries the outcome of a Chapter 3 runtime lifecycle step. A warning is logged only for a
 * non-null result whose reject reason is not None.
 */
namespace OrganizedCrime.Runtime
{
    public sealed record Chapter3RuntimeLifecycleResult(
        Chapter3RuntimePhase Phase,
        Chapter3RuntimeRejectReason RejectReason,
        string Message);

    public static class Chapter3LifecycleLogging
    {
        public static void LogIfRejected(
            string phase,
            Chapter3RuntimeLifecycleResult result)
        {
            if (result == null || result.RejectReason == Chapter3RuntimeRejectReason.None)
            {
                return;
            }

            OrganizedCrimeLog.Warning(
                $"Chapter 3 runtime {phase} rejected: {result.RejectReason}: {result.Message}");
        }
    }
}
