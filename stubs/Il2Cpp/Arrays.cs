// Stand-in for Il2CppInterop.Runtime (not the real assembly): the IL2CPP array wrappers, here
// plain wrappers around a managed T[].
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>
    /// Wraps a copied managed array and reads it through Length, the indexer and enumeration; the
    /// indexer is get-only here, unlike Il2CppInterop, whose array elements can also be set.
    /// </summary>
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;

        protected Il2CppArrayBase(T[] items) { _items = items ?? throw new ArgumentNullException(nameof(items)); }

        public int Length => _items.Length;

        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
    }
}
