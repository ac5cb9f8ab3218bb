// Stand-in for UnityEngine.UI and the UI parts of UnityEngine.UIModule (not the real
// assemblies): Canvas, CanvasGroup, CanvasRenderer and the Graphic base that TMP text derives
// from. Graphic components live on a RectTransform, as in Unity.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public class Canvas : Behaviour
    {
        internal override bool RequiresRectTransform => true;
        public RenderMode renderMode { get; }
        public Camera worldCamera { get; }
    }

    public static class RectTransformUtility
    {
        // Like Unity: with no camera (screen-space overlay) world coordinates are screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            Vector3 p = cam == null ? worldPoint : cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; } = 1f;
    }

    public class CanvasRenderer : Component
    {
        public bool cull { get; }
        public float GetAlpha() => 1f;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour(System.IntPtr pointer) : base(pointer) { }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Graphic(System.IntPtr pointer) : base(pointer) { }

        internal override bool RequiresRectTransform => true;

        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

        // The real one schedules a rebuild; TMP text records that it is dirty.
        public virtual void SetAllDirty() { }
    }

    public class MaskableGraphic : Graphic
    {
        public MaskableGraphic(System.IntPtr pointer) : base(pointer) { }
    }
}
