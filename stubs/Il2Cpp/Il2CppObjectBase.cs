// Stand-in for Il2CppInterop.Runtime (not the real assembly): the managed wrapper base that every
// IL2CPP object derives from. Each object gets a unique non-zero Pointer; TryCast is a plain
// managed type test.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;

        public IntPtr Pointer { get; }

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        // A zero pointer gets a fresh one, so every wrapper has its own native address.
        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : NewPointer();
        }

        public static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _nextPointer, 0x10));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
