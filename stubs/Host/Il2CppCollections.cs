// Stand-in for Il2CppSystem.Collections.Generic (List, Dictionary, HashSet, KeyValuePair as
// Il2CppInterop wraps them): each wraps the .NET collection of the same name.
using System.Collections;
using Sys = System.Collections.Generic;

namespace Il2CppSystem.Collections.Generic;

/// <summary>Il2CppSystem List.</summary>
public class List<T> : Object, Sys.IEnumerable<T>
{
    private readonly Sys.List<T> _items = new();

    public List() { }
    public List(Sys.IEnumerable<T> items) => _items.AddRange(items);

    public int Count => _items.Count;
    /// <summary>
    /// This indexer can only be read in this stub, while the Il2CppSystem List, like the .NET List
    /// it mirrors, also lets code set an element by index.
    /// </summary>
    public T this[int index] => _items[index];
    public void Add(T item) => _items.Add(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public bool Contains(T item) => _items.Contains(item);
    public Sys.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Il2CppSystem KeyValuePair (a wrapped struct, so a class here).</summary>
public class KeyValuePair<TKey, TValue> : Object
{
    public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
    public TKey Key { get; }
    public TValue Value { get; }
}

/// <summary>Il2CppSystem Dictionary.</summary>
public class Dictionary<TKey, TValue> : Object, Sys.IEnumerable<KeyValuePair<TKey, TValue>> where TKey : notnull
{
    private readonly Sys.Dictionary<TKey, TValue> _items = new();

    public int Count => _items.Count;
    public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
    public Sys.ICollection<TValue> Values => _items.Values;
    public void Add(TKey key, TValue value) => _items.Add(key, value);
    public bool ContainsKey(TKey key) => _items.ContainsKey(key);
    public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value!);
    public void Clear() => _items.Clear();
    public Enumerator GetEnumerator() => new(_items.GetEnumerator());
    Sys.IEnumerator<KeyValuePair<TKey, TValue>> Sys.IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
    {
        foreach (var (k, v) in _items) yield return new KeyValuePair<TKey, TValue>(k, v);
    }
    IEnumerator IEnumerable.GetEnumerator() => ((Sys.IEnumerable<KeyValuePair<TKey, TValue>>)this).GetEnumerator();

    /// <summary>The dictionary's own enumerator: MoveNext, then Current.</summary>
    public class Enumerator : Object
    {
        private Sys.Dictionary<TKey, TValue>.Enumerator _inner;
        internal Enumerator(Sys.Dictionary<TKey, TValue>.Enumerator inner) => _inner = inner;
        public bool MoveNext() => _inner.MoveNext();
        public KeyValuePair<TKey, TValue> Current => new(_inner.Current.Key, _inner.Current.Value);
    }
}

/// <summary>Il2CppSystem HashSet.</summary>
public class HashSet<T> : Object, Sys.IEnumerable<T>
{
    private readonly Sys.HashSet<T> _items = new();

    public bool Add(T item) => _items.Add(item);
    public bool Contains(T item) => _items.Contains(item);
    public Sys.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
