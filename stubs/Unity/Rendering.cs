// Stand-in for UnityEngine.CoreModule (not the real assembly): Renderer/MeshRenderer/MeshFilter,
// Material, Shader, Mesh and Camera, holding only what the plug-in reads and writes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        public Shader() { }
        public Shader(string name) { this.name = name; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name;
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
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
        private Material _shared;
        private Material _instance;

        public bool enabled { get; set; } = true;
        // Plain: visible when enabled on an active GameObject (no camera culling here).
        public bool isVisible => enabled && gameObject is not null && gameObject.activeInHierarchy;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => _shared;
            set { _shared = value; _instance = null; }
        }

        // Like Unity: reading material gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (_instance == null && _shared != null) { _instance = new Material(_shared) { name = _shared.name + " (Instance)" }; _shared = _instance; }
                return _instance;
            }
            set { _shared = value; _instance = value; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    // A plain orthographic camera looking along +z from its position (no rotation).
    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;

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
