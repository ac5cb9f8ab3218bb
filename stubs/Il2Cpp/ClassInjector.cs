// Stand-in for Il2CppInterop.Runtime.Injection (not the real assembly): ClassInjector only
// records which managed types were registered; registering twice is harmless.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

        public static void RegisterTypeInIl2Cpp(Type type)
        {
            lock (Registered) Registered.Add(type);
        }

        // Host-facing check.
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => IsTypeRegisteredInIl2Cpp(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type type) { lock (Registered) return Registered.Contains(type); }
    }
}
