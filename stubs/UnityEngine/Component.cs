// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (CoreModule): parts attached to a
// GameObject. Game classes derive from MonoBehaviour and are attached with GameObject.AddComponent<T>().
// As in Unity, a MonoBehaviour's own parameterless Awake() runs the first time its game object is active
// in the hierarchy, Update() once each frame while it is enabled and active, and OnDestroy() when it is
// destroyed after having woken.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

/// <summary>
/// A part of a game object. A component created with <c>new</c> and never added gets a game object of
/// its own the first time its game object is asked for, so it always has a transform.
/// </summary>
public class Component : Object
{
    internal GameObject? Owner;

    public GameObject gameObject
    {
        get
        {
            if (Owner is null)
            {
                var holder = new GameObject(GetType().Name);
                holder.Attach(this);
                ScriptMessages.AwakeActive(holder);
            }
            return Owner!;
        }
    }

    public Transform transform => gameObject.transform;

    /// <summary>A component shares its game object's name.</summary>
    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component =>
        gameObject.GetComponentInChildren<T>(includeInactive);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
        gameObject.GetComponentsInChildren<T>(includeInactive);

    internal override bool IsActiveInScene() => gameObject.activeInHierarchy;

    internal override void OnDestroying()
    {
        if (this is MonoBehaviour { Awoken: true }) ScriptMessages.Send(this, "OnDestroy");
        base.OnDestroying();
        if (Owner is { IsDestroyed: false }) Owner.Detach(this);
    }
}

/// <summary>A component that can be switched on and off.</summary>
public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

/// <summary>The base of scripted components (the game's classes, FishNet's network objects).</summary>
public class MonoBehaviour : Behaviour
{
    /// <summary>Set once Awake has been sent (the first time the object is active).</summary>
    internal bool Awoken;

    /// <summary>The stand-in runs no coroutines, so there is nothing to stop.</summary>
    public void StopAllCoroutines() { }
}

/// <summary>Sends Unity's script messages (Awake, Update, OnDestroy) to the methods of those names that scripts declare.</summary>
internal static class ScriptMessages
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), System.Reflection.MethodInfo?> Methods = new();

    /// <summary>Woken scripts that declare Update, in the order they woke.</summary>
    private static readonly List<MonoBehaviour> Updating = new();

    /// <summary>Wakes every not-yet-woken script in the active part of the hierarchy under <paramref name="root"/>.</summary>
    internal static void AwakeActive(GameObject root)
    {
        foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(false))
        {
            if (script.Awoken) continue;
            script.Awoken = true;
            Send(script, "Awake");
            if (Methods.GetOrAdd((script.GetType(), "Update"), static key => Find(key.Item1, key.Item2)) is null) continue;
            lock (Updating) Updating.Add(script);
        }
    }

    /// <summary>A frame: every woken script that declares Update, is enabled and is active in the hierarchy gets it; destroyed ones drop out.</summary>
    internal static void UpdateAll()
    {
        MonoBehaviour[] scripts;
        lock (Updating)
        {
            Updating.RemoveAll(script => script.IsDestroyed);
            scripts = Updating.ToArray();
        }
        foreach (var script in scripts)
            if (!script.IsDestroyed && script.enabled && script.gameObject.activeInHierarchy) Send(script, "Update");
    }

    /// <summary>Calls the script's parameterless instance method of that name; a throw is logged, as Unity does, not passed on.</summary>
    internal static void Send(Component script, string message)
    {
        var method = Methods.GetOrAdd((script.GetType(), message), static key => Find(key.Item1, key.Item2));
        if (method is null) return;
        try
        {
            method.Invoke(script, null);
        }
        catch (System.Reflection.TargetInvocationException ex)
        {
            Console.Error.WriteLine($"{message} of {script.GetType().Name} threw: {ex.InnerException}");
        }
    }

    private static System.Reflection.MethodInfo? Find(Type type, string name)
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
        for (var current = type; current is not null && current != typeof(MonoBehaviour); current = current.BaseType)
        {
            var method = current.GetMethod(name, flags, null, Type.EmptyTypes, null);
            if (method is not null) return method;
        }
        return null;
    }
}
