// Stand-in for Unity.TextMeshPro (not the real assembly): TMP_Text, the 3D TextMeshPro component,
// TMP_FontAsset and TMP_TextInfo. ForceMeshUpdate lays the text out plainly: one quad per
// visible (non-whitespace) character, each 0.5*fontSize wide and 0.7*fontSize tall, left to
// right on lines fontSize apart, placed in the RectTransform's rect by the alignment. A text
// whose properties changed is also rebuilt in the frame's render pass (after Update), like TMP
// does before rendering, when its GameObject is active and the component enabled.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Setting the text, font, material, size or color marks a TMP_Text as changed, and BuildMesh,
    /// reached through ForceMeshUpdate or the render pass, turns the text into one quad per visible
    /// character. BuildMesh also stores the character count and the bounds of those quads.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
    }

    public enum TextOverflowModes { Overflow = 0 }

    [Flags]
    public enum FontStyles { Normal = 0 }

    public class TMP_Asset : ScriptableObject
    {
        public Material material { get; }
    }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public class TMP_Text : MaskableGraphic
    {
        internal const float CharWidth = 0.5f, CharHeight = 0.7f, Ascender = 0.8f;

        private string _text = "";
        private TMP_FontAsset _font;
        private Material _sharedMaterial;
        private Mesh _mesh;
        private Bounds _textBounds;

        public TMP_Text(IntPtr pointer) : base(pointer) { }

        public string text
        {
            get => _text;
            set { value ??= ""; if (value != _text) { _text = value; havePropertiesChanged = true; } }
        }

        public TMP_FontAsset font
        {
            get => _font;
            set
            {
                if (ReferenceEquals(_font, value)) return;
                _font = value;
                if (value != null && value.material != null) fontSharedMaterial = value.material;
                havePropertiesChanged = true;
            }
        }

        public Material fontSharedMaterial
        {
            get => _sharedMaterial;
            set { _sharedMaterial = value; havePropertiesChanged = true; }
        }

        private float _fontSize = 36f;
        public float fontSize { get => _fontSize; set { _fontSize = value; havePropertiesChanged = true; } }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        /// <summary>
        /// BuildMesh never reads word wrapping, auto-sizing, rich text, overflow or font style,
        /// unlike TMP, which wraps lines and treats rich-text tags as markup rather than
        /// characters; and, unlike TMP, setting these or alignment does not mark the text for a
        /// rebuild.
        /// </summary>
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public int maxVisibleCharacters { get; set; } = 99999;
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public bool havePropertiesChanged { get; set; }

        public override Color color { get => base.color; set { base.color = value; havePropertiesChanged = true; } }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public Mesh mesh => _mesh ??= new Mesh { name = "TextMeshPro Mesh" };
        public Bounds textBounds => _textBounds;

        public override void SetAllDirty() => havePropertiesChanged = true;

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && (gameObject == null || !gameObject.activeInHierarchy)) return;
            BuildMesh();
        }

        public void ClearMesh() => ClearMesh(true);

        /// <summary>
        /// updateMesh is ignored in this stub, while TMP only pushes the cleared geometry to the
        /// renderer when it is true.
        /// </summary>
        public void ClearMesh(bool updateMesh)
        {
            mesh.Clear();
            _textBounds = default;
        }

        // Render pass: the real TMP regenerates a changed text before it is drawn.
        internal override void OnRenderPass()
        {
            if (havePropertiesChanged) BuildMesh();
        }

        private void BuildMesh()
        {
            havePropertiesChanged = false;
            float fs = fontSize;
            Rect area = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            string[] lines = _text.Length == 0 ? Array.Empty<string>() : _text.Split('\n');
            int h = (int)alignment & 0xFF, v = (int)alignment & 0xFF00;
            float blockHeight = lines.Length * fs;
            float top = v == 512 ? area.center.y + blockHeight / 2f : v == 1024 ? area.yMin + blockHeight : area.yMax;

            var vertices = new List<Vector3>();
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            int index = 0;
            for (int line = 0; line < lines.Length; line++)
            {
                string s = lines[line];
                float width = s.Length * CharWidth * fs;
                float x = h == 2 ? area.center.x - width / 2f : h == 4 ? area.xMax - width : area.xMin;
                float baseLine = top - Ascender * fs - line * fs;
                foreach (char ch in s + (line < lines.Length - 1 ? "\n" : ""))
                {
                    bool visible = !char.IsWhiteSpace(ch) && index < maxVisibleCharacters;
                    float advance = ch == '\n' ? 0f : CharWidth * fs;
                    if (visible)
                    {
                        float right = x + advance, capTop = baseLine + CharHeight * fs;
                        vertices.Add(new Vector3(x, baseLine, 0f)); vertices.Add(new Vector3(x, capTop, 0f));
                        vertices.Add(new Vector3(right, capTop, 0f)); vertices.Add(new Vector3(right, baseLine, 0f));
                        minX = Math.Min(minX, x); minY = Math.Min(minY, baseLine);
                        maxX = Math.Max(maxX, right); maxY = Math.Max(maxY, capTop);
                    }
                    x += advance;
                    index++;
                }
            }

            textInfo.characterCount = index;
            mesh.vertices = vertices.ToArray();
            _textBounds = vertices.Count == 0
                ? default
                : new Bounds(new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f, 0f), new Vector3(maxX - minX, maxY - minY, 0f));
        }
    }

    // The 3D (non-canvas) text component: comes with a MeshRenderer.
    public class TextMeshPro : TMP_Text
    {
        public TextMeshPro(IntPtr pointer) : base(pointer) { }

        internal override Type[] RequiredComponents => new[] { typeof(MeshRenderer) };

        public Renderer renderer => GetComponent<Renderer>();
    }
}
