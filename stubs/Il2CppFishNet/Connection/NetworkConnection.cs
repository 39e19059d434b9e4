// Stand-in for FishNet's NetworkConnection (Il2CppFishNet.Connection): one client's connection.
namespace Il2CppFishNet.Connection;

/// <summary>A client connection, known by its id.</summary>
public class NetworkConnection : Il2CppSystem.Object
{
    public NetworkConnection(int clientId) => ClientId = clientId;

    public int ClientId { get; }
}
