// Stand-in for Il2CppSystem.Collections.Generic.List<T> and Dictionary<TKey, TValue> (Il2Cppmscorlib):
// the game's own collections, backed by the managed ones.
using System.Collections;

namespace Il2CppSystem.Collections.Generic;

/// <summary>The game's list type; enumerable so foreach works as on the interop proxy.</summary>
public class List<T> : Object, global::System.Collections.Generic.IEnumerable<T>
{
    private readonly global::System.Collections.Generic.List<T> _items = new();

    public int Count => _items.Count;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public void Add(T item) => _items.Add(item);

    public bool Remove(T item) => _items.Remove(item);

    public void RemoveAt(int index) => _items.RemoveAt(index);

    public void Clear() => _items.Clear();

    public bool Contains(T item) => _items.Contains(item);

    public global::System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}

/// <summary>The game's dictionary type.</summary>
public class Dictionary<TKey, TValue> : Object where TKey : notnull
{
    private readonly global::System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

    public int Count => _items.Count;

    public TValue this[TKey key]
    {
        get => _items[key];
        set => _items[key] = value;
    }

    public void Add(TKey key, TValue value) => _items.Add(key, value);

    public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value!);

    public bool Remove(TKey key) => _items.Remove(key);
}
