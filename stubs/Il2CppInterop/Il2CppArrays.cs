// Stand-in for Il2CppInterop.Runtime.InteropTypes.Arrays (Il2CppArrayBase<T>, Il2CppReferenceArray<T>):
// native arrays handed to and from the game, here backed by a managed array.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

/// <summary>A fixed-length array that enumerates like a managed one (foreach, LINQ).</summary>
public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
{
    private readonly T[] _items;

    protected Il2CppArrayBase(T[] items) => _items = items ?? Array.Empty<T>();

    public int Length => _items.Length;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}

/// <summary>An array of interop object references (components, transforms).</summary>
public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
{
    public Il2CppReferenceArray(long size) : base(new T[size]) { }

    public Il2CppReferenceArray(T[] items) : base(items) { }
}
