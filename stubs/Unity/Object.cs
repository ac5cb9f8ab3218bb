// Stand-in for UnityEngine.CoreModule (not the real assembly): UnityEngine.Object with Unity's
// "fake null" (a destroyed object compares equal to null), Destroy, DontDestroyOnLoad and
// FindObjectsOfType. Destroy takes effect at once (the real one waits for the end of the frame);
// DontDestroyOnLoad does nothing (there are no scene loads).
using System;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        // True once Destroy has run on this object.
        public bool IsDestroyed { get; private set; }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.IsDestroyed) return;
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }

        // Plain: finds components on GameObjects that are active in the hierarchy.
        public static Il2CppReferenceArray<T> FindObjectsOfType<T>() where T : Object
            => new Il2CppReferenceArray<T>(GameObject.FindComponents<T>().ToArray());

        // Overridden by GameObject/Component to tear down their parts first.
        internal virtual void DestroyNow() => IsDestroyed = true;

        internal void MarkDestroyed() => IsDestroyed = true;

        internal static void InvokeMessage(object target, string method)
        {
            for (var t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(target, null); }
                    catch (TargetInvocationException e) { Console.Error.WriteLine($"[Unity] {method} threw: {e.InnerException}"); }
                    return;
                }
            }
        }

        private static bool IsNull(Object o) => o is null || o.IsDestroyed;

        public static bool operator ==(Object x, Object y)
        {
            if (IsNull(x)) return IsNull(y);
            return !IsNull(y) && ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsDestroyed;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => IsDestroyed ? "null" : $"{name} ({GetType().FullName})";
    }
}
