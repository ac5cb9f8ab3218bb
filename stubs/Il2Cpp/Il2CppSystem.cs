// Stand-in for Il2Cppmscorlib (not the real assembly): Il2CppSystem.Object and the IL2CPP
// Dictionary, a thin wrapper over System.Collections.Generic.Dictionary.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(System.IntPtr pointer) : base(pointer) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public struct KeyValuePair<TKey, TValue>
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _map = new();

        public int Count => _map.Count;
        public ICollection<TKey> Keys => _map.Keys;
        public ICollection<TValue> Values => _map.Values;

        public TValue this[TKey key]
        {
            get => _map[key];
            set => _map[key] = value;
        }

        public void Add(TKey key, TValue value) => _map.Add(key, value);
        public bool Remove(TKey key) => _map.Remove(key);
        public void Clear() => _map.Clear();
        public bool ContainsKey(TKey key) => _map.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _map.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            foreach (var pair in _map) yield return new KeyValuePair<TKey, TValue>(pair.Key, pair.Value);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
