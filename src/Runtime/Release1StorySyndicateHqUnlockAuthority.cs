using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.Missions;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Opens the Syndicate HQ door once the story reaches Room With No Name, whose hold room is inside
/// the HQ: from its offer on, the player needs the room. The story must be active for the host's own
/// player, so a quarantined or foreign story keeps the door shut.
/// </summary>
public sealed class Release1StorySyndicateHqUnlockAuthority : ISyndicateHqUnlockAuthority
{
    private readonly IRelease1StoryHostContext _context;
    private readonly Release1StoryRuntimeService _story;

    public Release1StorySyndicateHqUnlockAuthority(IRelease1StoryHostContext context, Release1StoryRuntimeService story)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _story = story ?? throw new ArgumentNullException(nameof(story));
    }

    public bool IsUnlocked(out string reason)
    {
        try
        {
            var status = _context.TryRead(out var host);
            if (status != Release1StoryHostContextReadStatus.Ready || host is null)
            {
                reason = $"The host context is {status}.";
                return false;
            }

            var state = _story.State;
            if (_story.Phase != Release1StoryRuntimePhase.Active || state is null
                || !string.Equals(state.PlayerId, host.PlayerId, StringComparison.Ordinal))
            {
                reason = $"The story is {_story.Phase}.";
                return false;
            }

            var mission = state.Missions[Release1MissionCatalog.IndexOf(Release1RoomWithNoNameMissionService.MissionKey)];
            if (mission.State == Release1MissionState.Locked)
            {
                reason = Release1MissionDescriptors.RoomWithNoName.DisplayName + " has not been offered yet.";
                return false;
            }

            reason = Release1MissionDescriptors.RoomWithNoName.DisplayName + " has been offered.";
            return true;
        }
        catch (Exception exception)
        {
            reason = "The story could not be read: " + exception.Message;
            return false;
        }
    }
}
