// Stand-in for FishNet's ServerManager (Il2CppFishNet.Managing.Server): the server side of the host.
// It is started, has the host's own client connected, and keeps track of the objects it spawned.
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppFishNet.Managing.Server;

/// <summary>The server: spawns and despawns network objects and lists the connected clients.</summary>
public class ServerManager : MonoBehaviour
{
    private readonly List<NetworkObject> _spawned = new();
    private int _nextObjectId;

    public ServerManager()
    {
        Clients = new Il2CppSystem.Collections.Generic.Dictionary<int, NetworkConnection>();
        Clients.Add(0, new NetworkConnection(0));
    }

    /// <summary>Connected clients by id; the host's own client is connection 0.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<int, NetworkConnection> Clients { get; }

    /// <summary>The objects spawned and not yet despawned, in spawn order.</summary>
    public IReadOnlyList<NetworkObject> Spawned => _spawned;

    /// <summary>The stand-in process is always the host, so a server is running.</summary>
    public bool OneServerStarted() => true;

    /// <summary>Spawns the object and the network objects nested under it.</summary>
    public void Spawn(NetworkObject networkObject, NetworkConnection ownerConnection, Scene scene)
    {
        if (networkObject is null || networkObject == null)
            throw new ArgumentNullException(nameof(networkObject));
        foreach (var nested in networkObject.GetComponentsInChildren<NetworkObject>(true))
        {
            if (nested.IsSpawned) continue;
            nested.IsSpawned = true;
            nested.ObjectId = _nextObjectId++;
            nested.Owner = ownerConnection;
            _spawned.Add(nested);
        }
    }

    /// <summary>Despawns the object and its nested network objects, then destroys it (or, pooled, deactivates it).</summary>
    public void Despawn(NetworkObject networkObject, Il2CppSystem.Nullable<DespawnType> despawnType)
    {
        if (networkObject is null || networkObject == null) return;
        foreach (var nested in networkObject.GetComponentsInChildren<NetworkObject>(true))
        {
            nested.IsSpawned = false;
            nested.Owner = null;
            _spawned.Remove(nested);
        }
        if (despawnType.HasValue && despawnType.Value == DespawnType.Pool)
            networkObject.gameObject.SetActive(false);
        else
            UnityEngine.Object.Destroy(networkObject.gameObject);
    }
}
