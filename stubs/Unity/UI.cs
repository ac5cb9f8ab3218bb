// Stand-in for UnityEngine.UI and the UI parts of UnityEngine.UIModule (not the real
// assemblies): Canvas, CanvasGroup, CanvasRenderer and the Graphic base that TMP text derives
// from. Graphic components live on a RectTransform, as in Unity.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Canvas : Behaviour
    {
        internal override bool RequiresRectTransform => true;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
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
        public float alpha { get; set; } = 1f;
    }

    public class CanvasRenderer : Component
    {
        private float _alpha = 1f;
        public bool cull { get; set; }
        public float GetAlpha() => _alpha;
        public void SetAlpha(float alpha) => _alpha = alpha;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(System.IntPtr pointer) : base(pointer) { }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Graphic() { }
        public Graphic(System.IntPtr pointer) : base(pointer) { }

        internal override bool RequiresRectTransform => true;

        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

        // The real one schedules a rebuild; TMP text records that it is dirty.
        public virtual void SetAllDirty() { }
    }

    public class MaskableGraphic : Graphic
    {
        public MaskableGraphic() { }
        public MaskableGraphic(System.IntPtr pointer) : base(pointer) { }
    }
}
