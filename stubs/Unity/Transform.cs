// Stand-in for UnityEngine.CoreModule (not the real assembly): Transform and RectTransform.
// Positions are plain (no rotation): world position = parent world + parent lossyScale * local.
// RectTransform keeps localPosition and derives anchoredPosition/rect from anchors, pivot,
// sizeDelta and the parent's rect, as Unity does.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private readonly List<Transform> _children = new();
        private Transform _parent;

        public Transform parent => _parent;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public int childCount => _children.Count;
        /// <summary>
        /// An index outside 0..childCount-1 throws the List's ArgumentOutOfRangeException in this
        /// stub, unlike Unity, which throws a UnityException for a child index out of bounds.
        /// </summary>
        public Transform GetChild(int index) => _children[index];

        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 s = lossyScale, d = point - position;
            return new Vector3(Div(d.x, s.x), Div(d.y, s.y), Div(d.z, s.z));
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 s = lossyScale;
            return new Vector3(Div(vector.x, s.x), Div(vector.y, s.y), Div(vector.z, s.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.IsDestroyed) p = null;
            if (ReferenceEquals(p, _parent)) return;
            for (var t = p; t is not null; t = t._parent)
                if (ReferenceEquals(t, this)) return; // would make a cycle
            Vector3 world = position, worldScale = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = world;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
            }
            // The new parent may switch the subtree active or inactive.
            if (gameObject is not null) GameObject.RefreshSubtree(gameObject);
        }

        internal void Detach()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        // Used when a GameObject swaps its Transform for a RectTransform.
        internal virtual void CopyFrom(Transform old)
        {
            localPosition = old.localPosition;
            localScale = old.localScale;
            var p = old._parent;
            if (p is not null)
            {
                int i = p._children.IndexOf(old);
                p._children[i] = this;
                _parent = p;
                old._parent = null;
            }
            foreach (var c in old._children) { c._parent = this; _children.Add(c); }
            old._children.Clear();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 Size
        {
            get
            {
                Rect pr = ParentRect;
                return new Vector2(sizeDelta.x + (anchorMax.x - anchorMin.x) * pr.width,
                                   sizeDelta.y + (anchorMax.y - anchorMin.y) * pr.height);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Reference point in the parent's space that anchoredPosition is measured from.
        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                return new Vector2(pr.x + (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) * pr.width,
                                   pr.y + (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) * pr.height);
            }
        }

        public Vector2 anchoredPosition
        {
            get { Vector2 r = AnchorReference; return new Vector2(localPosition.x - r.x, localPosition.y - r.y); }
            set { Vector2 r = AnchorReference; localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }

        internal override void CopyFrom(Transform old)
        {
            base.CopyFrom(old);
            if (old is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; }
        }
    }
}
