// Stand-in for UnityEngine.Object (CoreModule): the base of every engine object, with the live-object
// registry behind Find/FindObjectsOfType, Destroy, Instantiate and Unity's "destroyed equals null".
// Destroy takes effect at once (the stand-in has no end-of-frame queue).
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

/// <summary>
/// An engine object. Every object created is registered as live until destroyed; a destroyed object
/// stays a real reference but compares equal to null through <c>==</c>, as in Unity.
/// </summary>
public class Object : Il2CppSystem.Object
{
    private static readonly object LiveLock = new();
    private static readonly HashSet<Object> Live = new(ReferenceEqualityComparer.Instance);
    private static readonly List<Object> LiveOrder = new();

    private string _name = string.Empty;
    private bool _destroyed;

    public Object() => Register(this);

    public virtual string name
    {
        get => _name;
        set => _name = value ?? string.Empty;
    }

    private static void Register(Object obj)
    {
        lock (LiveLock)
        {
            if (Live.Add(obj)) LiveOrder.Add(obj);
        }
    }

    /// <summary>Destroyed objects read as null; the objects alive now, in creation order.</summary>
    internal static List<Object> LiveObjects()
    {
        lock (LiveLock) return new List<Object>(LiveOrder);
    }

    internal bool IsDestroyed => _destroyed;

    public static void Destroy(Object obj) => DestroyImmediate(obj);

    public static void DestroyImmediate(Object obj)
    {
        if (obj is null || obj._destroyed) return;
        obj.OnDestroying();
    }

    /// <summary>Marks this object destroyed and drops it from the registry; subclasses take their parts with them.</summary>
    internal virtual void OnDestroying()
    {
        _destroyed = true;
        lock (LiveLock)
        {
            if (Live.Remove(this)) LiveOrder.Remove(this);
        }
    }

    /// <summary>A copy of the original: a game object with its whole hierarchy and components, a component with its game object.</summary>
    public static T Instantiate<T>(T original) where T : Object
    {
        if (original is null || original._destroyed) throw new ArgumentException("The object to instantiate is null.");
        switch (original)
        {
            case GameObject gameObject:
                var copy = gameObject.CloneHierarchy();
                ScriptMessages.AwakeActive(copy);
                return (T)(Object)copy;
            case Component component:
                var holder = component.gameObject.CloneHierarchy(out var map);
                ScriptMessages.AwakeActive(holder);
                return (T)map[component];
            default:
                var clone = original.CloneShallow();
                clone.name = original.name + "(Clone)";
                return (T)clone;
        }
    }

    /// <summary>A copy of the original placed under <paramref name="parent"/> before its scripts wake.</summary>
    public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
    {
        if (original is null || original.IsDestroyed) throw new ArgumentException("The object to instantiate is null.");
        var copy = original.CloneHierarchy();
        copy.transform.SetParent(parent, worldPositionStays);
        return copy;
    }

    /// <summary>Every live object of type T; without <paramref name="includeInactive"/> only those in active game objects.</summary>
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        LiveObjects().OfType<T>().Where(o => includeInactive || o.IsActiveInScene()).ToArray();

    internal virtual bool IsActiveInScene() => true;

    /// <summary>A memberwise copy registered as a new live object (a new object, so a new pointer).</summary>
    internal Object CloneShallow()
    {
        var clone = (Object)MemberwiseClone();
        clone._destroyed = false;
        Register(clone);
        return clone;
    }

    /// <summary>
    /// Points the copy's references to originals inside the copied hierarchy at their copies, as Unity
    /// does for serialized fields; managed lists are copied so the clone does not share them.
    /// </summary>
    internal void RemapReferences(Dictionary<Object, Object> map)
    {
        for (var type = GetType(); type != null && type != typeof(Object); type = type.BaseType)
        {
            if (type.Assembly == typeof(Object).Assembly) continue;
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var value = field.GetValue(this);
                if (value is Object reference && map.TryGetValue(reference, out var mapped))
                    field.SetValue(this, mapped);
                else if (value is IList list && !value.GetType().IsArray && value.GetType().IsGenericType
                         && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType())!;
                    foreach (var item in list)
                        copy.Add(item is Object o && map.TryGetValue(o, out var m) ? m : item);
                    field.SetValue(this, copy);
                }
                else if (value is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase && value.GetType().IsGenericType && IsIl2CppCollection(value.GetType().GetGenericTypeDefinition()))
                    field.SetValue(this, CopyIl2CppCollection(value, map));
            }
        }
    }

    private static bool IsIl2CppCollection(Type definition) =>
        definition == typeof(Il2CppSystem.Collections.Generic.List<>)
        || definition == typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<>);

    /// <summary>A copy of the game's list or reference array with references into the copied hierarchy remapped.</summary>
    private static object CopyIl2CppCollection(object value, Dictionary<Object, Object> map)
    {
        var type = value.GetType();
        var items = ((IEnumerable)value).Cast<object?>()
            .Select(item => item is Object o && map.TryGetValue(o, out var m) ? m : item).ToArray();
        if (type.GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>))
        {
            var list = Activator.CreateInstance(type)!;
            var add = type.GetMethod("Add")!;
            foreach (var item in items) add.Invoke(list, new[] { item });
            return list;
        }
        var array = Array.CreateInstance(type.GetGenericArguments()[0], items.Length);
        for (var i = 0; i < items.Length; i++) array.SetValue(items[i], i);
        return Activator.CreateInstance(type, array)!;
    }

    /// <summary>Unity's equality: a destroyed object equals null and every other destroyed object.</summary>
    public static bool operator ==(Object? left, Object? right)
    {
        var leftNull = left is null || left._destroyed;
        var rightNull = right is null || right._destroyed;
        if (leftNull || rightNull) return leftNull && rightNull;
        return ReferenceEquals(left, right);
    }

    public static bool operator !=(Object? left, Object? right) => !(left == right);

    public override bool Equals(object? other) => other switch
    {
        null => _destroyed,
        Object obj => this == obj,
        _ => false,
    };

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    public override string ToString() => $"{name} ({GetType().FullName})";
}
