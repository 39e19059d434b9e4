// Stand-in for UnityEngine.Resources (CoreModule): assets by path and every loaded object.
// Host's side: the game stand-in calls Resources.Add(path, asset) for the assets it provides; any
// other path loads as null.
namespace UnityEngine;

/// <summary>Assets by resource path, and all objects including inactive ones.</summary>
public static class Resources
{
    private static readonly Dictionary<string, Object> Assets = new(StringComparer.Ordinal);

    /// <summary>The asset at that path when it is of type T; null otherwise.</summary>
    public static T Load<T>(string path) where T : Object
    {
        lock (Assets)
            return Assets.TryGetValue(path, out var asset) ? asset as T : null!;
    }

    /// <summary>Every live object of type T, inactive ones included.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

    /// <summary>Host: makes <paramref name="asset"/> loadable at <paramref name="path"/>.</summary>
    public static void Add(string path, Object asset)
    {
        lock (Assets) Assets[path] = asset;
    }
}
