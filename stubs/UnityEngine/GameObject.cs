// Stand-in for UnityEngine.GameObject (CoreModule): a named, activatable holder of components with a
// transform in the scene hierarchy.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

/// <summary>A scene object: its components (the transform first) and its active flag.</summary>
public sealed class GameObject : Object
{
    private List<Component> _components = new();
    private bool _activeSelf = true;

    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
    }

    public Transform transform => (Transform)_components[0];

    public bool activeSelf => _activeSelf;

    /// <summary>Active only when it and every ancestor are active.</summary>
    public bool activeInHierarchy =>
        _activeSelf && (transform.parent is not { } parent || parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        _activeSelf = value;
        if (value) ScriptMessages.AwakeActive(this);
    }

    /// <summary>The first active game object with that name, or with that "parent/child" path.</summary>
    public static GameObject Find(string name)
    {
        var parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null!;
        return LiveObjects().OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && MatchesPath(g, parts))!;
    }

    private static bool MatchesPath(GameObject candidate, string[] parts)
    {
        var current = candidate.transform;
        for (var i = parts.Length - 1; i >= 0; i--)
        {
            if (current is null || current.gameObject.name != parts[i]) return false;
            current = current.parent;
        }
        return true;
    }

    /// <summary>A unit cube at the origin: mesh, renderer and box collider, named after the shape.</summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var primitive = new GameObject(type.ToString());
        var vertices = new Vector3[8];
        for (var i = 0; i < 8; i++)
            vertices[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
        primitive.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), vertices = vertices };
        primitive.AddComponent<MeshRenderer>();
        primitive.AddComponent<BoxCollider>();
        return primitive;
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T();
        Attach(component);
        if (component is MonoBehaviour && activeInHierarchy) ScriptMessages.AwakeActive(this);
        return component;
    }

    internal void Attach(Component component)
    {
        component.Owner = this;
        _components.Add(component);
    }

    internal void Detach(Component component) => _components.Remove(component);

    public T GetComponent<T>() where T : Component =>
        _components.OfType<T>().FirstOrDefault(c => c != null)!;

    /// <summary>Depth-first: this object first, then its children; inactive objects only when asked.</summary>
    public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component =>
        Walk(includeInactive).OfType<T>().FirstOrDefault()!;

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
        new Il2CppReferenceArray<T>(Walk(includeInactive).OfType<T>().ToArray());

    private IEnumerable<Component> Walk(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        foreach (var component in _components.ToArray())
            if (component != null) yield return component;
        foreach (var child in transform.Children.ToArray())
            foreach (var component in child.gameObject.Walk(includeInactive))
                yield return component;
    }

    internal override bool IsActiveInScene() => activeInHierarchy;

    /// <summary>Destroying a game object destroys its components and its children, and unhooks it from its parent.</summary>
    internal override void OnDestroying()
    {
        foreach (var child in transform.Children.ToArray())
            DestroyImmediate(child.gameObject);
        transform.DetachFromParent();
        base.OnDestroying();
        foreach (var component in _components.ToArray())
            DestroyImmediate(component);
    }

    internal GameObject CloneHierarchy() => CloneHierarchy(out _);

    /// <summary>Copies this object, its components and its children, then remaps references inside the copy.</summary>
    internal GameObject CloneHierarchy(out Dictionary<Object, Object> map)
    {
        map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var position = transform.position;
        var rotation = transform.rotation;
        var copy = CopyInto(null, map);
        copy.name = name + "(Clone)";
        copy.transform.localPosition = position;
        copy.transform.localRotation = rotation;
        foreach (var cloned in map.Values.ToArray())
        {
            cloned.RemapReferences(map);
            if (cloned is MonoBehaviour script) script.Awoken = false;
        }
        return copy;
    }

    private GameObject CopyInto(Transform? parent, Dictionary<Object, Object> map)
    {
        var copy = (GameObject)CloneShallow();
        map[this] = copy;
        copy._components = new List<Component>();
        foreach (var component in _components)
        {
            var componentCopy = (Component)component.CloneShallow();
            map[component] = componentCopy;
            copy.Attach(componentCopy);
        }
        copy.transform.ResetHierarchy(parent);
        foreach (var child in transform.Children)
            child.gameObject.CopyInto(copy.transform, map);
        return copy;
    }
}
