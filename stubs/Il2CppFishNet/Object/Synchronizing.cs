// Stand-in for FishNet's Il2CppFishNet.Object.Synchronizing namespace: the mod imports it without
// using a member, so the stand-in only keeps the namespace present.
namespace Il2CppFishNet.Object.Synchronizing;

/// <summary>A value kept in step between server and clients; the mod uses none.</summary>
public class SyncVar<T>
{
}
