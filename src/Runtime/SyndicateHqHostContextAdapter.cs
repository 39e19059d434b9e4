/*
 * Builds a host context snapshot from native networking, save-loading and player state. It returns
 * Ready only when the FishNet server gate reports started, the client is started, a canonical host
 * identity comes from the loaded save folder, and exactly one server-initialized player has a code
 * equal to that identity. Exceptions map to Faulted instead of escaping. The snapshot pairs a
 * per-instance session GUID with a load counter that BeginLoad advances, so loads within one
 * session can be told apart.
 */
namespace OrganizedCrime.Runtime;

using System;
using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Platform;

/// <summary>
/// Read-only host lifetime source for native S1/FishNet/Unity objects.
/// </summary>
public sealed class SyndicateHqHostContextAdapter : IRelease1StoryHostContext
{
    private readonly Guid _sessionEpoch = Guid.NewGuid();
    private long _loadEpoch;

    public void BeginLoad()
    {
        // Only this counter changes between loads; the session GUID stays fixed for the adapter's
        // lifetime.
        _loadEpoch++;
    }

    public Release1StoryHostContextReadStatus TryRead(
        out Release1StoryHostContextSnapshot snapshot)
    {
        snapshot = default;

        try
        {
            var server = InstanceFinder.ServerManager;
            var client = InstanceFinder.ClientManager;
            if (server is null || client is null)
            {
                return Release1StoryHostContextReadStatus.Pending;
            }

            // A missing manager is Pending, but a server the gate reports as not started is
            // treated as not authoritative rather than still loading.
            if (!FishNetHostGate.IsStarted(server))
            {
                return Release1StoryHostContextReadStatus.NotAuthoritative;
            }

            if (!client.Started)
            {
                return Release1StoryHostContextReadStatus.Pending;
            }

            var loadedFolder = Singleton<LoadManager>.Instance?.LoadedGameFolderPath;
            if (!LocalPressureHostLifecyclePolicies.TryGetCanonicalHostIdentity(
                    loadedFolder,
                    out var hostIdentity))
            {
                return Release1StoryHostContextReadStatus.Pending;
            }

            var initializedPlayers = new List<Player>();
            var players = Player.PlayerList;
            if (players == null)
            {
                return Release1StoryHostContextReadStatus.Pending;
            }

            foreach (var player in players)
            {
                if (player is not null && player.IsServerInitialized)
                {
                    initializedPlayers.Add(player);
                }
            }

            if (initializedPlayers.Count == 0)
            {
                return Release1StoryHostContextReadStatus.Pending;
            }

            // Two or more initialized players make the session unsupported; with exactly one, its
            // connection and code are checked next.
            if (initializedPlayers.Count > 1)
            {
                return Release1StoryHostContextReadStatus.UnsupportedMultiplayer;
            }

            var soleIdentity = initializedPlayers[0].PlayerCode?.Trim();
            // A player with no connection or a placeholder code is treated as not ready yet, so
            // this returns Pending rather than AmbiguousIdentity.
            if (initializedPlayers[0].Connection is null ||
                LocalPressureHostLifecyclePolicies.IsPlaceholderPlayerCode(soleIdentity))
            {
                return Release1StoryHostContextReadStatus.Pending;
            }

            // The comparison is ordinal on the trimmed player code, so a difference only in letter
            // case still counts as a mismatch.
            if (!string.Equals(hostIdentity, soleIdentity, StringComparison.Ordinal))
            {
                return Release1StoryHostContextReadStatus.AmbiguousIdentity;
            }

            snapshot = new Release1StoryHostContextSnapshot(
                _sessionEpoch,
                _loadEpoch,
                hostIdentity,
                loadedFolder);
            return Release1StoryHostContextReadStatus.Ready;
        }
        catch
        {
            snapshot = default;
            return Release1StoryHostContextReadStatus.Faulted;
        }
    }
}
