// Stand-in for Il2Cppmscorlib (not the real assembly): Il2CppSystem.Object and the IL2CPP
// Dictionary, a thin wrapper over System.Collections.Generic.Dictionary.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class Dictionary<TKey, TValue> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _map = new();

        public TValue this[TKey key]
        {
            get => _map[key];
            set => _map[key] = value;
        }

        public bool Remove(TKey key) => _map.Remove(key);
        public bool ContainsKey(TKey key) => _map.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _map.TryGetValue(key, out value);
    }
}
