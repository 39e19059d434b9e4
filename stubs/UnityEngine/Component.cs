// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (CoreModule): parts attached to a
// GameObject. Game classes derive from MonoBehaviour and are attached with GameObject.AddComponent<T>().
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
            if (Owner is null) new GameObject(GetType().Name).Attach(this);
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
    /// <summary>The stand-in runs no coroutines, so there is nothing to stop.</summary>
    public void StopAllCoroutines() { }
}
