// Stand-in for the game's Il2CppScheduleOne.DevUtilities: the singleton holders through which game
// managers and player components are reached (Singleton<T>, NetworkSingleton<T>, PlayerSingleton<T>).
namespace Il2CppScheduleOne.DevUtilities;

/// <summary>Holder of the one live instance of a game manager; the world setup sets and clears it.</summary>
public class Singleton<T> : UnityEngine.MonoBehaviour where T : UnityEngine.MonoBehaviour
{
    public static T Instance { get; set; }

    /// <summary>True while an instance is set and not destroyed.</summary>
    public static bool InstanceExists => Instance != null;
}

/// <summary>Holder of the one live instance of a networked game manager.</summary>
public class NetworkSingleton<T> : UnityEngine.MonoBehaviour where T : UnityEngine.MonoBehaviour
{
    public static T Instance { get; set; }

    public static bool InstanceExists => Instance != null;
}

/// <summary>Holder of the local player's own component of type T (movement, camera, inventory).</summary>
public class PlayerSingleton<T> : UnityEngine.MonoBehaviour where T : UnityEngine.MonoBehaviour
{
    public static T Instance { get; set; }

    public static bool InstanceExists => Instance != null;
}
