// Stand-in for UnityEngine.CoreModule (not the real assembly): Renderer/MeshRenderer, Material,
// Shader, Mesh and Camera, holding only what the plug-in reads and writes.
using System;

namespace UnityEngine
{
    public class Shader : Object
    {
    }

    public class Material : Object
    {
        /// <summary>
        /// Always null in this stub, since nothing ever assigns it, unlike Unity, whose Material
        /// reports the shader it was created with and lets it be set.
        /// </summary>
        public Shader shader { get; }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();

        public Vector3[] vertices
        {
            set { _vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }

        public void Clear() { _vertices = Array.Empty<Vector3>(); bounds = default; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        // Plain: visible when enabled on an active GameObject (no camera culling here).
        public bool isVisible => enabled && gameObject is not null && gameObject.activeInHierarchy;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public class MeshRenderer : Renderer { }

    // A plain orthographic camera looking along +z from its position (no rotation).
    public class Camera : Behaviour
    {
        /// <summary>
        /// Fixed at 5 in this stub, with no setter, unlike Unity, where orthographicSize is
        /// settable and 5 is only the default.
        /// </summary>
        public float orthographicSize { get; } = 5f;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 eye = transform == null ? Vector3.zero : transform.position;
            float pixelsPerUnit = Screen.height / (2f * orthographicSize);
            return new Vector3((position.x - eye.x) * pixelsPerUnit + Screen.width / 2f,
                               (position.y - eye.y) * pixelsPerUnit + Screen.height / 2f,
                               position.z - eye.z);
        }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }
}
