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
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_Asset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset { }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int lineNumber;
        public bool isVisible;
        public float pointSize;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
        public Vector3 origin;
        public float xAdvance;
        public float ascender, descender, baseLine;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
    }

    public class TMP_Text : MaskableGraphic
    {
        internal const float CharWidth = 0.5f, CharHeight = 0.7f, Ascender = 0.8f, Descender = -0.2f;

        private string _text = "";
        private TMP_FontAsset _font;
        private Material _sharedMaterial;
        private Mesh _mesh;
        private Bounds _textBounds;

        public TMP_Text() { }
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

        public virtual Material fontSharedMaterial
        {
            get => _sharedMaterial;
            set { _sharedMaterial = value; havePropertiesChanged = true; }
        }

        private float _fontSize = 36f;
        public float fontSize { get => _fontSize; set { _fontSize = value; havePropertiesChanged = true; } }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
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
        public Bounds bounds => mesh.bounds;

        public float preferredWidth
        {
            get
            {
                float widest = 0f;
                foreach (var line in _text.Split('\n')) widest = Math.Max(widest, line.Length * CharWidth * fontSize);
                return widest;
            }
        }

        public override void SetAllDirty() => havePropertiesChanged = true;

        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && (gameObject == null || !gameObject.activeInHierarchy)) return;
            BuildMesh();
        }

        public void ClearMesh() => ClearMesh(true);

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

            var infos = new List<TMP_CharacterInfo>();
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
                    var info = new TMP_CharacterInfo
                    {
                        character = ch, index = index, lineNumber = line, isVisible = visible, pointSize = fs,
                        origin = new Vector3(x, baseLine, 0f), xAdvance = x + advance, baseLine = baseLine,
                        ascender = baseLine + Ascender * fs, descender = baseLine + Descender * fs,
                        bottomLeft = new Vector3(x, baseLine, 0f), topLeft = new Vector3(x, baseLine + CharHeight * fs, 0f),
                        topRight = new Vector3(x + advance, baseLine + CharHeight * fs, 0f), bottomRight = new Vector3(x + advance, baseLine, 0f),
                    };
                    infos.Add(info);
                    if (visible)
                    {
                        vertices.Add(info.bottomLeft); vertices.Add(info.topLeft); vertices.Add(info.topRight); vertices.Add(info.bottomRight);
                        minX = Math.Min(minX, info.bottomLeft.x); minY = Math.Min(minY, info.bottomLeft.y);
                        maxX = Math.Max(maxX, info.topRight.x); maxY = Math.Max(maxY, info.topRight.y);
                    }
                    x += advance;
                    index++;
                }
            }

            textInfo.characterCount = infos.Count;
            textInfo.lineCount = lines.Length;
            textInfo.characterInfo = infos.ToArray();
            mesh.vertices = vertices.ToArray();
            _textBounds = vertices.Count == 0
                ? default
                : new Bounds(new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f, 0f), new Vector3(maxX - minX, maxY - minY, 0f));
        }
    }

    // The 3D (non-canvas) text component: draws through its MeshRenderer with the font material.
    public class TextMeshPro : TMP_Text
    {
        public TextMeshPro() { }
        public TextMeshPro(IntPtr pointer) : base(pointer) { }

        internal override Type[] RequiredComponents => new[] { typeof(MeshRenderer), typeof(MeshFilter) };

        public Renderer renderer => GetComponent<Renderer>();

        public override Material fontSharedMaterial
        {
            get => base.fontSharedMaterial;
            set
            {
                base.fontSharedMaterial = value;
                var r = renderer;
                if (r != null) r.sharedMaterial = value;
            }
        }

        public new Mesh mesh
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh == null) filter.sharedMesh = base.mesh;
                return base.mesh;
            }
        }
    }
}
