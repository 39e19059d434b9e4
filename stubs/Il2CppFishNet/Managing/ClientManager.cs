// Stand-in for FishNet's ClientManager (Il2CppFishNet.Managing.Client): the host's local client.
using UnityEngine;

namespace Il2CppFishNet.Managing.Client;

/// <summary>The local client; the host's client is connected from the start.</summary>
public class ClientManager : MonoBehaviour
{
    public bool Started { get; set; } = true;
}
