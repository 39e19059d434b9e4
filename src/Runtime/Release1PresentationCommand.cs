namespace OrganizedCrime.Runtime;

/// <summary>What the player can answer to a mission offer.</summary>
public enum Release1PresentationChoice
{
    Review,
    Accept,
    Defer
}

/// <summary>
/// A player's answer to a mission offer, from the phone decision or the fallback card, handed to
/// whoever runs that mission.
/// </summary>
public sealed record Release1PresentationCommand(string MissionKey, Release1PresentationChoice Choice);
