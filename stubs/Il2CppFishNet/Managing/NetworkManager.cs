// Stand-in for FishNet's NetworkManager (Il2CppFishNet.Managing): holds the server and client managers.
using Il2CppFishNet.Managing.Client;
using Il2CppFishNet.Managing.Server;
using UnityEngine;

namespace Il2CppFishNet.Managing;

/// <summary>The network manager: its server and client managers sit on the same game object.</summary>
public class NetworkManager : MonoBehaviour
{
    private ServerManager _server;
    private ClientManager _client;

    public ServerManager ServerManager => _server ??= gameObject.GetComponent<ServerManager>() ?? gameObject.AddComponent<ServerManager>();

    public ClientManager ClientManager => _client ??= gameObject.GetComponent<ClientManager>() ?? gameObject.AddComponent<ClientManager>();
}
