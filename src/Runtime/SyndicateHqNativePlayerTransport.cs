using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using OrganizedCrime.Model;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Reads and moves the local player through the game's own movement teleport, so the character
/// controller is moved with him rather than left behind.
/// </summary>
public sealed class SyndicateHqNativePlayerTransport
{
    /// <summary>
    /// How far in front of the HQ door the access point lies, on the street side.
    /// </summary>
    public const float AccessPointDistance = 1.5f;

    private readonly Action<string> _warn;

    public SyndicateHqNativePlayerTransport(Action<string> warn)
    {
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    public bool TryReadPlayerPosition(out SyndicateHqVector3 position)
    {
        position = default;
        var player = Player.Local;
        if (player == null)
        {
            return false;
        }

        var read = player.transform.position;
        position = new SyndicateHqVector3(read.x, read.y, read.z);
        return position.IsFinite;
    }

    public bool TryTeleport(SyndicateHqVector3 position, out string reason)
    {
        reason = string.Empty;
        if (!position.IsFinite)
        {
            reason = "the target position was not finite.";
            return false;
        }

        try
        {
            var movement = PlayerSingleton<PlayerMovement>.Instance;
            if (movement == null)
            {
                reason = "the player movement is not available.";
                return false;
            }

            movement.Teleport(new Vector3(position.X, position.Y, position.Z), false);
            return true;
        }
        catch (Exception error)
        {
            reason = error.Message;
            _warn("Syndicate HQ player move failed: " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// The street-side point in front of the door; the door faces the street along +Z.
    /// </summary>
    public SyndicateHqVector3 AccessPointFor(SyndicateHqVector3 door) =>
        new(door.X, door.Y, door.Z + AccessPointDistance);
}
