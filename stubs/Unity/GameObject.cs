// Stand-in for UnityEngine.CoreModule (not the real assembly): GameObject, Component, Behaviour
// and MonoBehaviour. A GameObject owns a Transform plus a component list; active flags follow
// the parent chain. Unity's messages are called through reflection (private methods too):
// Awake when the component is added, or later once its GameObject becomes active in the
// hierarchy; OnEnable/OnDisable whenever "enabled and active in hierarchy" flips (SetActive,
// reparenting, the enabled flag, Destroy); OnDestroy when an awoken MonoBehaviour is destroyed.
// Destroy tears down a GameObject's components and children, or removes one component.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class GameObject : Object
    {
        private static readonly List<GameObject> Live = new();
        private readonly List<Component> _components = new();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Live.Add(this);
        }

        // Components of type T on GameObjects active in the hierarchy, as Object.FindObjectsOfType.
        internal static List<T> FindComponents<T>() where T : class
        {
            var found = new List<T>();
            foreach (var go in Live)
                if (go.activeInHierarchy)
                    foreach (var c in go._components)
                        if (c is T match && !c.IsDestroyed) found.Add(match);
            return found;
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !IsDestroyed && _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (IsDestroyed || _activeSelf == value) return;
            _activeSelf = value;
            RefreshSubtree(this);
        }

        // Brings every MonoBehaviour below go in line with its active state (Awake, OnEnable, OnDisable).
        internal static void RefreshSubtree(GameObject go)
        {
            if (go.IsDestroyed) return;
            foreach (var c in go._components.ToArray())
                if (c is MonoBehaviour mb) mb.Refresh();
            for (int i = 0; i < go.transform.childCount; i++) RefreshSubtree(go.transform.GetChild(i).gameObject);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (IsDestroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            Component c = Create(componentType);
            if (c is Transform t) { ReplaceTransform(t); return t; }
            if (c.RequiresRectTransform && transform is not RectTransform) ReplaceTransform(new RectTransform());
            foreach (var required in c.RequiredComponents)
                if (GetComponent(required) == null) AddComponent(required);
            Attach(c);
            if (c is MonoBehaviour mb) mb.Refresh();
            return c;
        }

        private static Component Create(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException($"{type.FullName} is not a concrete Component");
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var ptrCtor = type.GetConstructor(any, null, new[] { typeof(IntPtr) }, null);
            if (ptrCtor != null && typeof(MonoBehaviour).IsAssignableFrom(type))
                return (Component)ptrCtor.Invoke(new object[] { Il2CppObjectBase.NewPointer() });
            var plain = type.GetConstructor(any, null, Type.EmptyTypes, null);
            if (plain != null) return (Component)plain.Invoke(null);
            if (ptrCtor != null) return (Component)ptrCtor.Invoke(new object[] { Il2CppObjectBase.NewPointer() });
            throw new MissingMethodException($"{type.FullName} has no usable constructor");
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) transform = t;
            _components.Add(c);
        }

        // Unity swaps Transform for RectTransform when a UI component needs one; keep the hierarchy.
        private void ReplaceTransform(Transform next)
        {
            Transform old = transform;
            Attach(next);
            if (old is null) return;
            next.CopyFrom(old);
            _components.Remove(old);
            old.MarkDestroyed();
        }

        public T GetComponent<T>() where T : class
        {
            if (IsDestroyed) return null;
            foreach (var c in _components) if (c is T match && !c.IsDestroyed) return match;
            return null;
        }

        public Component GetComponent(Type type)
        {
            if (IsDestroyed) return null;
            foreach (var c in _components) if (type.IsInstanceOfType(c) && !c.IsDestroyed) return c;
            return null;
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t is not null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        internal void RemoveComponent(Component c) => _components.Remove(c);

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyNow();
            foreach (var c in _components.ToArray()) if (c is not Transform) c.DestroyNow();
            transform.Detach();
            transform.MarkDestroyed();
            _components.Clear();
            Live.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject is null) base.name = value; else gameObject.name = value; } }

        // Like [RequireComponent]: what AddComponent puts on the GameObject along with this one.
        internal virtual bool RequiresRectTransform => false;
        internal virtual Type[] RequiredComponents => Type.EmptyTypes;

        public T GetComponent<T>() where T : class => gameObject?.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject?.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            if (this is Transform && gameObject is not null && !gameObject.IsDestroyed)
            {
                // Like Unity, a Transform cannot be destroyed on its own.
                Console.Error.WriteLine($"[Unity] Can't destroy Transform component of '{gameObject.name}'. Destroy the GameObject instead.");
                return;
            }
            gameObject?.RemoveComponent(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; (this as MonoBehaviour)?.Refresh(); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> Live = new();
        private bool _awoken;
        private bool _destroying;
        private bool _onEnabled;

        public MonoBehaviour() { Live.Add(this); }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { Live.Add(this); }

        internal void Refresh()
        {
            if (IsDestroyed || _destroying || gameObject is null) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !_awoken)
            {
                _awoken = true;
                InvokeMessage(this, "Awake");
                if (IsDestroyed) return;
            }
            bool on = _awoken && active && enabled;
            if (on == _onEnabled) return;
            _onEnabled = on;
            InvokeMessage(this, on ? "OnEnable" : "OnDisable");
        }

        // Snapshot of MonoBehaviours that should get Update this frame.
        internal static List<MonoBehaviour> UpdateTargets()
        {
            Live.RemoveAll(m => m.IsDestroyed);
            return Live.FindAll(m => m.Runnable);
        }

        internal bool Runnable => !IsDestroyed && _awoken && enabled && gameObject is not null && gameObject.activeInHierarchy;

        internal void RunUpdate() { if (Runnable) InvokeMessage(this, "Update"); }

        // Called for every runnable behaviour after all Updates of a frame (stands in for the
        // engine's pre-render work, e.g. TMP regenerating changed text).
        internal virtual void OnRenderPass() { }

        internal override void DestroyNow()
        {
            if (IsDestroyed || _destroying) return;
            _destroying = true;
            if (_onEnabled) { _onEnabled = false; InvokeMessage(this, "OnDisable"); }
            if (_awoken) InvokeMessage(this, "OnDestroy");
            base.DestroyNow();
            Live.Remove(this);
        }
    }
}
