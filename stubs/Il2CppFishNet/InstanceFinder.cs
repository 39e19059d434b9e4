// Stand-in for FishNet's InstanceFinder (Il2CppFishNet): the static way in to the network manager.
// The stand-in has one network manager, made on first use, running as host (server and local client).
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Client;
using Il2CppFishNet.Managing.Server;

namespace Il2CppFishNet;

/// <summary>Finds the running network manager's parts.</summary>
public static class InstanceFinder
{
    private static readonly object Gate = new();
    private static NetworkManager _networkManager;

    /// <summary>The one network manager; a new one is made if none exists or the last was destroyed.</summary>
    public static NetworkManager NetworkManager
    {
        get
        {
            lock (Gate)
            {
                if (_networkManager is null || _networkManager == null)
                    _networkManager = new UnityEngine.GameObject("NetworkManager").AddComponent<NetworkManager>();
                return _networkManager;
            }
        }
    }

    public static ServerManager ServerManager => NetworkManager.ServerManager;

    public static ClientManager ClientManager => NetworkManager.ClientManager;
}
