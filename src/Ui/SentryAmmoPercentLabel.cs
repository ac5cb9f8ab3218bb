/*
 * Shows one extra TextMeshPro label as a sibling of a given row anchor, drawing a short text whose
 * left edge sits at a given world X column. Show is the entry point: it checks the inputs,
 * recreates the label if its Unity object has died, rebuilds the mesh only when the text changes,
 * follows the row's font, places and sizes the label, and switches the renderer on only once the
 * mesh has characters and vertices. Hide switches the renderer off, deactivates the label and
 * forgets the text, so the next Show rebuilds even the same string. Destroy also drops every
 * reference and destroys the owner object. Unity and interop exceptions are caught throughout, and
 * a failure shows up as a false return.
 */
using System;
using System.Text;
using SelroTra.EquipmentTimers.Diagnostics;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>
/// Compact explicit cached ammo percentage attached to the sentry authority row.
/// </summary>
internal sealed partial class SentryAmmoPercentLabel
{
    /// <summary>
    /// Name given to the created GameObject.
    /// </summary>
    private const string LabelObjectName = "EquipmentTimersSentryPercent";
    private GameObject? _owner;
    private TextMeshPro? _label;
    private RectTransform? _rect;
    private string? _text;
    /// <summary>
    /// Counts extra mesh rebuild attempts for the current text and is passed to
    /// VisibilityPolicy.CanRetryMesh. Create and Destroy set it to the limit, and Show resets it to
    /// zero on each text change, which always happens right after Create because _text is then
    /// null.
    /// </summary>
    private int _meshRetries;
    private bool _shown;
    internal bool HasLabel => _label != null;
    internal bool Visible => _shown && _label != null;
    internal string? Text => _text;
    private const int MeshRetryLimit = 3;

    /// <summary>
    /// Returns true only when the label ended up placed and visible. An exception in any step runs
    /// Hide and returns false.
    /// </summary>
    internal bool Show(TextMeshPro rowAnchor, float columnWorldX, string text, TimerStyle style)
    {
        if (!TimerSlotRow.IsUsable(rowAnchor) || !VisibilityPolicy.HasText(text))
            return false;
        if (float.IsNaN(columnWorldX) || float.IsInfinity(columnWorldX))
            return false;
        // A label whose Unity object is gone (TimerSlotRow.IsAlive false) is dropped here so that
        // Create builds a fresh one on the same call.
        if (_label != null && !TimerSlotRow.IsAlive(_label))
            Destroy();
        if (_label == null && !Create(rowAnchor, style))
            return false;

        try
        {
            // Only changed text pays for a rebuild. The renderer is switched off and the old mesh
            // cleared first so the previous glyphs are not drawn while the new mesh is built.
            if (_text != text)
            {
                Renderer? stale = _label!.renderer;
                if (stale != null) stale.enabled = false;
                try { _label.ClearMesh(); } catch { }
                _label.text = text;
                _text = text;
                _meshRetries = 0;
                if (!Rebuild(rowAnchor))
                    return false;
            }
            // Runs on every call, not only on text changes, because the row's font, size or style
            // can change while the text stays the same.
            SyncFont(rowAnchor);
            if (!Place(rowAnchor, columnWorldX, style))
                return false;
            if (!ShowWhenValid())
                return false;
            _shown = true;
            return true;
        }
        catch
        {
            Hide();
            return false;
        }
    }

    /// <summary>
    /// Clearing _text makes the next Show treat its text as changed, so the mesh is rebuilt even
    /// for an identical string. Each step has its own try so one failing call does not skip the
    /// rest.
    /// </summary>
    internal void Hide()
    {
        _shown = false;
        if (_label == null)
            return;
        try
        {
            Renderer? renderer = _label.renderer;
            if (renderer != null)
                renderer.enabled = false;
        }
        catch { }
        try
        {
            if (_label.gameObject.activeSelf)
                _label.gameObject.SetActive(false);
        }
        catch { }
        try { _label.ClearMesh(); } catch { }
        _text = null;
    }

    /// <summary>
    /// References are cleared before the owner is destroyed, and the retry count is set to the
    /// limit, so later calls see no label and Show goes through Create.
    /// </summary>
    internal void Destroy()
    {
        Hide();
        GameObject? owner = _owner;
        _owner = null;
        _label = null;
        _rect = null;
        _text = null;
        _meshRetries = MeshRetryLimit;
        if (owner == null)
            return;
        try { UnityEngine.Object.Destroy(owner); }
        catch { }
    }

    /// <summary>
    /// Builds a diagnostic line such as "percent=shown text='42%' anchored=12.5,-3". The "0.##"
    /// format keeps at most two decimals, and a failing read of the rect writes "anchored=?".
    /// </summary>
    internal string Describe()
    {
        StringBuilder b = new(96);
        b.Append("percent=").Append(_shown ? "shown" : "hidden");
        b.Append(" text='").Append(_text ?? string.Empty).Append('\'');
        try
        {
            if (_rect != null)
                b.Append(" anchored=").Append(_rect.anchoredPosition.x.ToString("0.##"))
                 .Append(',').Append(_rect.anchoredPosition.y.ToString("0.##"));
        }
        catch { b.Append(" anchored=?"); }
        return b.ToString();
    }

    /// <summary>
    /// Needs both the anchor's RectTransform and its parent. The new object starts inactive, is
    /// parented with local values kept, and has its renderer disabled, so nothing is drawn until
    /// ShowWhenValid.
    /// </summary>
    private bool Create(TextMeshPro rowAnchor, TimerStyle style)
    {
        RectTransform? anchorRect = TmpColumnProbe.RectOf(rowAnchor);
        Transform? parent;
        try { parent = rowAnchor.transform.parent; }
        catch { return false; }
        if (anchorRect == null || parent == null)
            return false;

        try
        {
            _owner = new GameObject(LabelObjectName);
            _owner.SetActive(false);
            _owner.transform.SetParent(parent, false);
            _label = _owner.AddComponent<TextMeshPro>();
            if (_label == null)
            {
                Destroy();
                return false;
            }
            Renderer? previewRenderer = _label.renderer;
            if (previewRenderer != null)
                previewRenderer.enabled = false;
            CopySurface(rowAnchor, style);
            _label.text = string.Empty;
            try { _label.ClearMesh(); } catch { }
            // Uses the row's layer so the label is drawn by whatever draws the row.
            try { _label.gameObject.layer = rowAnchor.gameObject.layer; } catch { }

            // The transform must be a RectTransform, because Place works only through anchors,
            // pivot and anchoredPosition.
            _rect = _label.transform.TryCast<RectTransform>();
            if (_rect == null)
            {
                Destroy();
                return false;
            }
            // Left-edge pivot so the label grows rightward from its placed start.
            _rect.pivot = new Vector2(0f, 0.5f);
            _text = null;
            _meshRetries = MeshRetryLimit;
            return true;
        }
        catch
        {
            Destroy();
            return false;
        }
    }

    /// <summary>
    /// Copies the row's look onto the new label. When the row has no shared material, the label
    /// falls back to its font's own material. The color comes from style.Neutral applied to the row
    /// color.
    /// </summary>
    private void CopySurface(TextMeshPro rowAnchor, TimerStyle style)
    {
        try
        {
            if (rowAnchor.font != null)
                _label!.font = rowAnchor.font;
        }
        catch { }
        try
        {
            Material? material = rowAnchor.fontSharedMaterial;
            if (material != null)
                _label!.fontSharedMaterial = material;
            else if (_label!.font != null)
                _label.fontSharedMaterial = _label.font.material;
        }
        catch { }
        try { _label!.fontSize = rowAnchor.fontSize; } catch { }
        try { _label!.fontStyle = rowAnchor.fontStyle; } catch { }
        try { _label!.alignment = TextAlignmentOptions.Left; } catch { }
        try { _label!.enableWordWrapping = false; } catch { }
        try { _label!.enableAutoSizing = false; } catch { }
        try { _label!.overflowMode = TextOverflowModes.Overflow; } catch { }
        try { _label!.raycastTarget = false; } catch { }
        // With rich text off, characters such as '<' in the text are drawn as plain text.
        try { _label!.richText = false; } catch { }
        try { _label!.color = style.Neutral(rowAnchor.color); } catch { }
    }

    /// <summary>
    /// Fonts are compared by native pointer, with 0 standing for null. Size is copied only when it
    /// is finite, positive and differs by more than 0.01. One Rebuild runs at the end only if
    /// something changed.
    /// </summary>
    private void SyncFont(TextMeshPro rowAnchor)
    {
        bool changed = false;
        try
        {
            TMP_FontAsset? rowFont = rowAnchor.font;
            TMP_FontAsset? ours = _label!.font;
            long rowPtr = rowFont == null ? 0L : rowFont.Pointer.ToInt64();
            long ourPtr = ours == null ? 0L : ours.Pointer.ToInt64();
            if (SurfaceSync.NeedsSync(ourPtr, rowPtr))
            {
                _label.font = rowFont;
                if (rowFont != null)
                    _label.fontSharedMaterial = rowFont.material;
                changed = true;
            }
        }
        catch { }
        try
        {
            float rowSize = rowAnchor.fontSize;
            if (!float.IsNaN(rowSize) && !float.IsInfinity(rowSize) && rowSize > 0f
                && Math.Abs(_label!.fontSize - rowSize) > 0.01f)
            {
                _label.fontSize = rowSize;
                changed = true;
            }
        }
        catch { }
        try
        {
            if (_label!.fontStyle != rowAnchor.fontStyle)
            {
                _label.fontStyle = rowAnchor.fontStyle;
                changed = true;
            }
        }
        catch { }
        if (changed)
            Rebuild(rowAnchor);
    }

    /// <summary>
    /// Anchors both corners of the label to the single point computed from the row's anchors and
    /// pivot. It copies the row's scale, sizes the label from the font size and the row height, and
    /// turns the world column X into an anchored X inside the parent. Anchors and scale are written
    /// only when they differ.
    /// </summary>
    private bool Place(TextMeshPro rowAnchor, float columnWorldX, TimerStyle style)
    {
        RectTransform? anchorRect = TmpColumnProbe.RectOf(rowAnchor);
        if (anchorRect == null || _rect == null)
            return false;
        if (!SyncParent(rowAnchor))
            return false;
        try
        {
            Vector2 anchor = new(
                TimerLayout.PointAnchorX(anchorRect.anchorMin.x, anchorRect.anchorMax.x, anchorRect.pivot.x),
                TimerLayout.PointAnchorY(anchorRect.anchorMin.y, anchorRect.anchorMax.y, anchorRect.pivot.y));
            if (!TimerLayout.SameAnchor(_rect.anchorMin.x, anchor.x)
                || !TimerLayout.SameAnchor(_rect.anchorMin.y, anchor.y)
                || !TimerLayout.SameAnchor(_rect.anchorMax.x, anchor.x)
                || !TimerLayout.SameAnchor(_rect.anchorMax.y, anchor.y))
            {
                _rect.anchorMin = anchor;
                _rect.anchorMax = anchor;
            }
            Vector3 rowScale = rowAnchor.transform.localScale;
            if (!SameScale(_rect.localScale, rowScale))
                _rect.localScale = rowScale;
            // Uses 12 when the label's font size is not positive.
            float fontSize = _label!.fontSize > 0f ? _label.fontSize : 12f;
            _rect.sizeDelta = new Vector2(
                TimerLayout.LabelWidth(fontSize, style.WidthRatio, style.MinWidth),
                HeightOf(anchorRect, fontSize));
            // Read after SyncParent, so this is the row's current parent. TryPlaceLeftEdge needs
            // it to be a RectTransform.
            RectTransform? parentRect = ParentRect();
            if (parentRect == null)
                return false;
            Rect parentR = parentRect.rect;
            if (!TimerLayout.TryPlaceLeftEdge(columnWorldX, parentRect.position.x, parentRect.lossyScale.x, parentR.xMin, parentR.width,
                    anchor.x, out float anchoredX))
                return false;
            Vector2 rowAnchored = anchorRect.anchoredPosition;
            Rect rowR = anchorRect.rect;
            float anchoredY = TimerLayout.LabelAnchoredY(rowAnchored.y, rowR.height, anchorRect.pivot.y);
            // A non-finite position is rejected rather than written to the transform.
            if (float.IsNaN(anchoredX) || float.IsInfinity(anchoredX)
                || float.IsNaN(anchoredY) || float.IsInfinity(anchoredY))
                return false;
            _rect.anchoredPosition = new Vector2(anchoredX, anchoredY);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Moves the label under the row anchor's current parent when the row has moved; false when
    /// the row has no parent or the move fails.
    /// </summary>
    private bool SyncParent(TextMeshPro rowAnchor)
    {
        try
        {
            Transform? parent = rowAnchor.transform.parent;
            if (parent == null || _rect == null)
                return false;
            if (_rect.parent != parent)
                _rect.SetParent(parent, false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the label has no parent, the parent is not a RectTransform, or the read
    /// throws.
    /// </summary>
    private RectTransform? ParentRect()
    {
        try
        {
            if (_rect == null)
                return null;
            Transform? parent = _rect.parent;
            return parent == null ? null : parent.TryCast<RectTransform>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Activates the object so the mesh can be regenerated, but keeps the renderer disabled both
    /// before and after activation. ShowWhenValid is the only place that turns it on.
    /// </summary>
    private bool Rebuild(TextMeshPro rowAnchor)
    {
        if (_label == null)
            return false;
        try
        {
            Renderer? renderer = _label.renderer;
            if (renderer != null) renderer.enabled = false;
            if (!_label.gameObject.activeSelf)
                _label.gameObject.SetActive(true);
            renderer = _label.renderer;
            if (renderer != null) renderer.enabled = false;
            _label.havePropertiesChanged = true;
            _label.SetAllDirty();
            _label.ForceMeshUpdate(true, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Allows at most one extra forced rebuild per call, and only while CanRetryMesh accepts the
    /// current count. The label becomes visible only when ShouldShow accepts the character and
    /// vertex counts.
    /// </summary>
    private bool ShowWhenValid()
    {
        if (_label == null)
            return false;
        int characters = CharacterCount();
        int vertices = VertexCount();
        if (!VisibilityPolicy.ShouldShow(true, characters, vertices) && VisibilityPolicy.CanRetryMesh(_meshRetries))
        {
            _meshRetries++;
            try { _label.ForceMeshUpdate(true, true); } catch { }
            characters = CharacterCount();
            vertices = VertexCount();
        }
        if (!VisibilityPolicy.ShouldShow(true, characters, vertices))
            return false;
        try
        {
            Renderer? renderer = _label.renderer;
            if (renderer != null && !renderer.enabled) renderer.enabled = true;
            if (!_label.gameObject.activeSelf) _label.gameObject.SetActive(true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns -1 when the text info is missing or reading it throws, and VertexCount does the same
    /// for the mesh.
    /// </summary>
    private int CharacterCount()
    {
        try
        {
            TMP_TextInfo textInfo = _label!.textInfo;
            return textInfo == null ? -1 : textInfo.characterCount;
        }
        catch { return -1; }
    }

    private int VertexCount()
    {
        try
        {
            Mesh? mesh = _label!.mesh;
            return mesh == null ? -1 : mesh.vertexCount;
        }
        catch { return -1; }
    }

    /// <summary>
    /// The height is capped at twice the font size and falls back to the font size. For a font size
    /// of 10: a row 30 high gives 20, a row 15 high gives 15, and a height of 0 or NaN gives 10.
    /// </summary>
    private static float HeightOf(RectTransform? anchorRect, float fontSize)
    {
        float fallback = fontSize > 0f ? fontSize : 12f;
        float raw;
        try { raw = anchorRect == null ? 0f : anchorRect.rect.height; }
        catch { raw = 0f; }
        if (float.IsNaN(raw) || float.IsInfinity(raw) || raw <= 0f)
            return fallback;
        return raw > fallback * 2f ? fallback * 2f : raw;
    }

    /// <summary>
    /// Treats scales that differ by at most 0.0005 on every axis as equal, so tiny differences do
    /// not cause a write on every call.
    /// </summary>
    private static bool SameScale(Vector3 left, Vector3 right) =>
        Math.Abs(left.x - right.x) <= 0.0005f
        && Math.Abs(left.y - right.y) <= 0.0005f
        && Math.Abs(left.z - right.z) <= 0.0005f;
}
