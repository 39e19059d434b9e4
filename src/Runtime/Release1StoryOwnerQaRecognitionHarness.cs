using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

public enum Release1StoryRecognitionStatus
{
    Recognized,
    AlreadyRecognized,
    ContextNotReady,
    Refused
}

public sealed record Release1StoryRecognitionResult(Release1StoryRecognitionStatus Status, string Message);

/// <summary>
/// Owner QA (F8): recognizes the Release 1 story for the host player without waiting for the
/// post-Benzies unlock, so the first mission can be offered. The receipt is fixed, so pressing the
/// key again is a harmless replay, and the step is written to the story file at once.
/// </summary>
public static class Release1StoryOwnerQaRecognitionHarness
{
    public const string ReceiptId = "release1-owner-qa-recognized-v1";

    public static Release1StoryRecognitionResult TryRecognize(SyndicateHqHostContextAdapter hqAdapter, Release1StoryRuntimeService story)
    {
        ArgumentNullException.ThrowIfNull(hqAdapter);
        ArgumentNullException.ThrowIfNull(story);
        var status = hqAdapter.TryRead(out var host);
        if (status != Release1StoryHostContextReadStatus.Ready || host is null)
        {
            return new(Release1StoryRecognitionStatus.ContextNotReady, $"host context is {status}.");
        }

        if (story.State is { Recognized: true })
        {
            return new(Release1StoryRecognitionStatus.AlreadyRecognized, $"the story of {host.PlayerId} was already recognized.");
        }

        var command = story.CreateCommand("release1.small-courtesy", Release1TransitionKind.Release1Recognized, ReceiptId);
        if (command is null)
        {
            return new(Release1StoryRecognitionStatus.Refused, $"the story is {story.Phase}.");
        }

        var result = story.TryExecute(command, persistImmediately: true);
        return result.Accepted
            ? new(Release1StoryRecognitionStatus.Recognized, $"the story of {host.PlayerId} is recognized at revision {result.State!.Revision}.")
            : new(Release1StoryRecognitionStatus.Refused, $"{result.RejectReason}: {result.Message}");
    }
}
