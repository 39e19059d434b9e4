/*
 * Read result for the story host context; SaveLifecycleHooks.MapContextStatus turns a value of it
 * into a hook result.
 */
namespace OrganizedCrime.Model;

public enum Release1StoryHostContextReadStatus
{
    Ready,
    Pending,
    NotAuthoritative,
    UnsupportedMultiplayer,
    AmbiguousIdentity,
    Faulted
}
