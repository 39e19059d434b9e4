using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using OrganizedCrime.Runtime.Platform;
using NativeProperty = Il2CppScheduleOne.Property.Property;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Whether the game world can host the mod's runtime Fish Warehouse property yet. The warehouse
/// service polls this every frame and only leaves Unavailable once it holds, so nothing is built
/// into a world that is still loading or already unloading.
/// </summary>
public static class RuntimePropertyReadiness
{
    /// <summary>
    /// A save is fully loaded, the local player exists, and the game's property registry is
    /// populated (the runtime property joins that registry). Any failure to read counts as not
    /// ready.
    /// </summary>
    public static bool IsFishWarehouseReady()
    {
        try
        {
            var load = Singleton<LoadManager>.Instance;
            return UnityLife.IsAlive(load)
                && load.IsGameLoaded
                && !load.IsLoading
                && UnityLife.IsAlive(Player.Local)
                && NativeProperty.Properties is { Count: > 0 };
        }
        catch
        {
            return false;
        }
    }
}
