// Stand-in for FishNet's NetworkObject, NetworkBehaviour and DespawnType (Il2CppFishNet.Object):
// the networked identity of a game object and the scripts that rely on it.
using Il2CppFishNet.Connection;
using UnityEngine;

namespace Il2CppFishNet.Object;

/// <summary>Makes a game object networked; ServerManager.Spawn marks it spawned.</summary>
public class NetworkObject : MonoBehaviour
{
    public bool IsSpawned { get; internal set; }

    /// <summary>Non-zero for objects placed in a scene; zero for objects spawned at run time.</summary>
    public ulong SceneId { get; set; }

    /// <summary>The prefab this object was made from, as registered with the network manager.</summary>
    public ushort PrefabId { get; set; }

    internal int ObjectId { get; set; } = -1;

    internal NetworkConnection Owner { get; set; }
}

/// <summary>A script on a networked object: spawned with it.</summary>
public class NetworkBehaviour : MonoBehaviour
{
    /// <summary>Spawned when the nearest network object on this object or above it is.</summary>
    public bool IsSpawned => FindNetworkObject() is { } networkObject && networkObject.IsSpawned;

    /// <summary>The host is the server, so a spawned behaviour is initialized on the server.</summary>
    public bool IsServerInitialized => IsSpawned && InstanceFinder.ServerManager.OneServerStarted();

    private NetworkObject FindNetworkObject()
    {
        for (var current = transform; current is not null; current = current.parent)
        {
            var found = current.GetComponent<NetworkObject>();
            if (found is not null) return found;
        }
        return null;
    }
}

/// <summary>What despawning does to the object.</summary>
public enum DespawnType : byte
{
    Destroy = 0,
    Pool = 1,
}
