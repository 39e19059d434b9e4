/*
 * Holds a story lifecycle step's phase, reject reason and message, and logs a warning only for
 * rejected results.
 */
namespace OrganizedCrime.Runtime;

public sealed record Release1StoryRuntimeLifecycleResult(
    Release1StoryRuntimePhase Phase,
    Release1StoryRuntimeRejectReason RejectReason,
    string Message);

public static class Release1StoryLifecycleLogging
{
    public static void LogIfRejected(string phase, Release1StoryRuntimeLifecycleResult result)
    {
        // Null results and None reasons are treated as accepted and produce no log.
        if (result is null || result.RejectReason == Release1StoryRuntimeRejectReason.None)
        {
            return;
        }

        OrganizedCrimeLog.Warning($"Story runtime {phase} rejected: {result.RejectReason}: {result.Message}");
    }
}
