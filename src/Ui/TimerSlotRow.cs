/*
 * Keeps one extra TextMeshPro label beside a native inventory-slot label. It builds a hidden
 * clone, copies the native font, material, sorting and layer, and follows the native rect, scale
 * and font size as they change. Callers drive it in steps: EnsureLabel creates the clone, or keeps
 * it and re-adopts a new native anchor through the latch; SyncTransform or PlaceOnColumn position
 * it; and Apply writes the view's text and colour. The renderer is switched on only once
 * ShowOnlyWhenValid accepts the mesh, while EnsureMesh retries rebuilds. The last text, retry
 * count and dirty flags are shared across these calls, and DestroyLabel wipes them.
 */
using System;
using SelroTra.EquipmentTimers.Diagnostics;
using SelroTra.EquipmentTimers.Timers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>
/// One cloned TMP label per main-bar slot. Copies the native label's font and
/// material, shows our own text, and only shows it once its mesh is valid.
/// Every call is guarded so a throw never escapes into the tick.
/// </summary>
internal sealed partial class TimerSlotRow
{
    public TimerSlotRow(Player.InventorySlot slot)
    {
        Slot = slot;
    }

    /// <summary>
    /// The slot is fixed for the row's lifetime and is printed in every diagnostic note this row
    /// produces.
    /// </summary>
    public Player.InventorySlot Slot { get; }
    /// <summary>
    /// Replaced through RebindUiItem, which also drops the tracked item and restarts the loss
    /// timers.
    /// </summary>
    public PUI_InventoryItem UiItem { get; set; }
    /// <summary>
    /// Item, Kind, Tracker and Clock are cleared together by DetachItem and Invalidate. ResetTimer
    /// resets Tracker and Clock in place instead.
    /// </summary>
    public ItemEquippable Item { get; set; }
    public TimerKind Kind { get; set; }
    public TimerTracker Tracker { get; set; }
    public ReloadClock Clock { get; set; }
    /// <summary>
    /// The native label the clone follows for font, material, layer, scale and placement. It is set
    /// by CreateLabel or RebindAnchor and cleared only by DestroyLabel.
    /// </summary>
    public TextMeshPro Anchor { get; private set; }
    /// <summary>
    /// The cloned label. Most members return early while it is null, and EnsureLabel's first-time
    /// build path runs only while it is null.
    /// </summary>
    public TextMeshPro Label { get; private set; }
    /// <summary>
    /// Set once TakeVisibleSample has produced its note. While true, ShowOnlyWhenValid no longer
    /// arms a new sample. Invalidate and RebindUiItem clear it.
    /// </summary>
    public bool SampleLogged { get; set; }

    public bool HasLabel => Label != null;

    /// <summary>
    /// Both checks use Unity's overloaded equality directly, without the try guard that IsAlive
    /// adds.
    /// </summary>
    public bool Alive => Label != null && Anchor != null;

    // A dying Il2Cpp object answers `!= null` but can fault on native access.
    internal static bool IsAlive(UnityEngine.Object value)
    {
        // A null reference is refused first. Unity's overloaded equality, which catches destroyed
        // objects, is wrapped in a try because a half-torn-down Il2Cpp wrapper can throw instead of
        // answering.
        if (value is null)
        {
            return false;
        }

        try
        {
            return value != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A label counts as usable only if it is alive, active in the hierarchy and has its component
    /// enabled. Any exception while reading these counts as unusable.
    /// </summary>
    public static bool IsUsable(TextMeshPro value)
    {
        if (!IsAlive(value))
        {
            return false;
        }

        try
        {
            return value.gameObject.activeInHierarchy && value.enabled;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clones our own label the first time. Afterwards, adopts a usable native
    /// candidate once the dwell latch agrees, and keeps our existing label
    /// instead of recloning.
    /// </summary>
    public bool EnsureLabel(TextMeshPro candidate, TimerStyle style, float now, ref RowAdmission admission)
    {
        // Both usability flags are read once up front, so the latch and the final check below see
        // the same snapshot even if rebinding changes Anchor.
        bool candidateUsable = IsUsable(candidate);
        bool anchorUsable = IsUsable(Anchor);
        // Inactive here ignores the component's enabled flag. Only a destroyed anchor or one
        // inactive in the hierarchy counts, which differs from anchorUsable.
        bool anchorInactive = !IsAlive(Anchor) || !IsActiveAnchor(Anchor);
        if (Label == null)
        {
            // A first build needs a usable native label and a free admission. Without either, no
            // clone exists and the caller gets false.
            if (!candidateUsable || !admission.CanBuild)
            {
                return false;
            }

            // The admission is consumed before CreateLabel runs, so a build that fails still uses
            // it up.
            admission.Consume();
            return CreateLabel(candidate, style);
        }

        try
        {
            // A parent is required because RebindAnchor moves the clone under the candidate's
            // parent.
            if (candidateUsable && HasParent(candidate))
            {
                // The native pointer serves as the candidate's identity for the latch, so the same
                // wrapper seen on later ticks counts as the same candidate.
                long pointer = candidate.Pointer.ToInt64();
                // The latch is given the current time, the 0.35 AdoptionDwell, and whether the
                // present anchor is still usable or already inactive. It alone decides whether to
                // switch now.
                if (_latch.ShouldAdopt(pointer, anchorUsable, now, AdoptionDwell, anchorInactive))
                {
                    if (RebindAnchor(candidate, style))
                    {
                        // The latch records the pointer only after the rebind succeeds. If the
                        // rect cast fails, the adoption is not committed.
                        _latch.Commit(pointer);
                    }
                }
            }
            else
            {
                // A candidate that is unusable or has no parent drops any adoption the latch was
                // holding, so the dwell starts over when it returns.
                _latch.CancelPending();
            }

            // With neither side usable the clone is kept, not destroyed, but reported as not
            // ready; later ticks may recover it.
            if (!candidateUsable && !anchorUsable)
            {
                return false;
            }

            // Surface upkeep runs only when at least one side is usable, since it reads the
            // anchor's font and material.
            EnsureSurface(style);
            return true;
        }
        catch
        {
            // Any exception tears the clone and all per-label state down, so the next call goes
            // through the first-time build path again.
            DestroyLabel();
            return false;
        }
    }

    /// <summary>
    /// Moves our existing clone under the candidate's parent and takes the candidate as the new
    /// anchor: font, rect style and placement follow it, and the surface is compared again.
    /// </summary>
    private bool RebindAnchor(TextMeshPro candidate, TimerStyle style)
    {
        RectTransform candidateRect = candidate.transform.TryCast<RectTransform>();
        if (Label == null || candidateRect == null)
        {
            return false;
        }

        // Passing false keeps the clone's local values rather than its world position. The layout
        // is recomputed from the new anchor by SyncTransform below.
        Label.transform.SetParent(candidate.transform.parent, false);
        _anchorRect = candidateRect;
        Anchor = candidate;
        CopyFontFrom(candidate, style);
        ApplyRectStyle(candidate, candidateRect, style);
        // Both flags make the next EnsureSurface compare font and material at once, and the next
        // Apply write the colour even if the tone did not change.
        _surfaceDirty = true;
        _dirtyColor = true;
        // SyncTransform places the clone from the new anchor rect immediately instead of waiting
        // for the caller's next layout pass.
        SyncTransform(style);
        return true;
    }

    /// <summary>
    /// Unlike IsUsable, this ignores the component's enabled flag and looks only at whether the
    /// GameObject is active in the hierarchy.
    /// </summary>
    private static bool IsActiveAnchor(TextMeshPro value)
    {
        if (!IsAlive(value))
        {
            return false;
        }

        try
        {
            return value.gameObject.activeInHierarchy;
        }
        catch
        {
            return false;
        }
    }

    private bool CreateLabel(TextMeshPro anchor, TimerStyle style)
    {
        // Declared outside the try so the catch block can destroy a half-built host.
        GameObject host = null;
        try
        {
            RectTransform anchorRect = anchor.transform.TryCast<RectTransform>();
            if (anchorRect == null)
            {
                return false;
            }

            host = new GameObject(LabelObjectName);
            // The host is deactivated before it is parented or given a TextMeshPro, so nothing is
            // drawn while it is being set up.
            try { host.SetActive(false); }
            catch { /* still building; we show it after mesh verification */ }
            // Parented under the native label's parent, so both share the same local coordinate
            // space for anchors and positions.
            host.transform.SetParent(anchor.transform.parent, false);
            TextMeshPro created = host.AddComponent<TextMeshPro>();
            if (created == null)
            {
                // Without a text component the host is useless, so it is destroyed before
                // returning false.
                UnityEngine.Object.Destroy(host);
                return false;
            }

            try
            {
                Renderer renderer = created.renderer;
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }
            catch
            {
                // hiding the renderer is advisory
            }

            // The rects and both references must be assigned before CopyFontFrom, which returns
            // early while Label is null.
            _anchorRect = anchorRect;
            Anchor = anchor;
            Label = created;
            CopyFontFrom(anchor, style);
            // Starts with empty text and a cleared mesh, so no leftover geometry can show before
            // Apply sets real text.
            created.text = string.Empty;
            HideRenderer();
            ClearMeshSafe();
            try
            {
                Renderer labelRenderer = created.renderer;
                Renderer anchorRenderer = anchor.renderer;
                if (labelRenderer != null && anchorRenderer != null)
                {
                    // Copying the native renderer's sorting layer and order draws the clone in the
                    // same sorting slot as the native label.
                    labelRenderer.sortingLayerID = anchorRenderer.sortingLayerID;
                    labelRenderer.sortingOrder = anchorRenderer.sortingOrder;
                }
            }
            catch
            {
                // sharing the native sorting is optional
            }

            // ApplyRectStyle below needs this cast. When SurfaceSync refuses layout, the clone is
            // destroyed rather than left unplaced.
            _labelRect = created.transform.TryCast<RectTransform>();
            if (!SurfaceSync.CanApplyLayout(_labelRect != null))
            {
                DestroyLabel();
                return false;
            }

            ApplyRectStyle(anchor, anchorRect, style);
            _surfaceDirty = true;
            _text = null;
            _tone = TimerRowTone.Neutral;
            _dirtyColor = true;
            // Retries start at the limit, the same value DestroyLabel uses. Apply and
            // ApplyFontSize set them back to 0 when the text or size changes.
            _meshRetries = MeshRetryLimit;
            // Tells the latch that this anchor is already bound, so EnsureLabel does not treat it
            // as a new candidate.
            _latch.Hold(anchor.Pointer.ToInt64());

            try { created.gameObject.layer = anchor.gameObject.layer; }
            catch { /* layer copy is optional */ }

            // Stay hidden until the mesh is verified.
            try { created.gameObject.SetActive(false); }
            catch { /* still building; the final state is hidden */ }
            // No visible sample is pending yet. ShowOnlyWhenValid arms one the first time the
            // clone is actually shown.
            _visibleSampleArmed = false;
            SyncTransform(style);
            return true;
        }
        catch
        {
            // A failure anywhere after the host exists destroys it and clears both references and
            // rects, leaving the row with no label.
            if (host != null)
            {
                try { UnityEngine.Object.Destroy(host); }
                catch { /* nothing we can do if destroy fails */ }
            }

            Label = null;
            Anchor = null;
            _labelRect = null;
            _anchorRect = null;
            return false;
        }
    }

    /// <summary>
    /// Returns 0 when the label is dead, has no font or cannot be read, so 0 stands for no font.
    /// </summary>
    private static long FontPointer(TextMeshPro text)
    {
        if (!IsAlive(text))
        {
            return 0;
        }

        try
        {
            TMP_FontAsset font = text.font;
            return font == null ? 0 : font.Pointer.ToInt64();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// True only if the label is alive and its transform has a parent. Errors read as no parent.
    /// </summary>
    private static bool HasParent(TextMeshPro value)
    {
        if (!IsAlive(value))
        {
            return false;
        }

        try
        {
            return value.transform.parent != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Text component and renderer on, layer shared with the native label. Font
    /// and material are compared periodically or when dirty, and the mesh is
    /// rebuilt only when one of those actually changed the surface.
    /// </summary>
    private void EnsureSurface(TimerStyle style)
    {
        // Re-enables the component and renderer every call, because either write may have failed
        // on an earlier tick.
        if (Label == null)
        {
            return;
        }

        try
        {
            // Enable the text component even while our host stays inactive.
            if (!Label.enabled)
            {
                Label.enabled = true;
            }
        }
        catch
        {
            // retried next tick
        }

        try
        {
            Renderer renderer = Label.renderer;
            if (renderer != null && !renderer.enabled)
            {
                renderer.enabled = true;
            }
        }
        catch
        {
            // retried next tick
        }

        // Follow the native label onto its layer.
        try
        {
            // The layer is copied again whenever it differs, in case the native label moved to
            // another layer after the clone was built.
            if (IsAlive(Anchor) && Label.gameObject.layer != Anchor.gameObject.layer)
            {
                Label.gameObject.layer = Anchor.gameObject.layer;
            }
        }
        catch
        {
            // layer remap is optional
        }

        // When dirty, the short-circuit skips the counter. Otherwise the post-increment compares
        // on ticks 0, 15, 30 and so on, so the first clean call after creation compares at once.
        bool compare = _surfaceDirty || (_surfaceTicks++ % SurfaceCompareInterval) == 0;
        if (compare)
        {
            _surfaceDirty = false;
            // Each sync reports whether it changed anything. SurfaceSync decides from those flags
            // whether the mesh must be rebuilt, so unchanged surfaces cost no rebuild.
            bool fontChanged = SyncFont();
            SyncMaterial(out bool materialChanged, out bool shaderChanged);
            if (SurfaceSync.RequiresMeshRebuild(fontChanged, materialChanged, shaderChanged))
            {
                ForceMeshUpdate();
            }
        }

        // Retries until the mesh is verifiably valid (no-op once it is).
        EnsureMesh();
    }

    private bool SyncFont()
    {
        try
        {
            TMP_FontAsset anchorFont = IsAlive(Anchor) ? Anchor.font : null;
            long anchorPointer = anchorFont == null ? 0 : anchorFont.Pointer.ToInt64();
            TMP_FontAsset labelFont = Label == null ? null : Label.font;
            // Fonts are compared by native pointer, with 0 for none, so a different wrapper for
            // the same asset does not count as a change.
            if (!SurfaceSync.NeedsSync(labelFont == null ? 0 : labelFont.Pointer.ToInt64(), anchorPointer))
            {
                return false;
            }

            Label.font = anchorFont;
            // A new font invalidates the measured glyph heights, so the fit scale goes back to 1
            // and FitFontToNative measures again.
            ResetFontFit();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void SyncMaterial(out bool materialChanged, out bool shaderChanged)
    {
        materialChanged = false;
        shaderChanged = false;
        try
        {
            Material anchorMaterial = IsAlive(Anchor) ? Anchor.fontSharedMaterial : null;
            long anchorPointer = anchorMaterial == null ? 0 : anchorMaterial.Pointer.ToInt64();
            // When the native label reports no material, the clone's own font material becomes the
            // target, so the clone still gets a usable material.
            if (anchorMaterial == null && Label != null && Label.font != null)
            {
                // Fall back to the font asset's own material when the native label reports none.
                try
                {
                    anchorMaterial = Label.font.material;
                    anchorPointer = anchorMaterial == null ? 0 : anchorMaterial.Pointer.ToInt64();
                }
                catch
                {
                    anchorMaterial = null;
                    anchorPointer = 0;
                }
            }

            Material labelMaterial = Label == null ? null : Label.fontSharedMaterial;
            if (SurfaceSync.NeedsSync(labelMaterial == null ? 0 : labelMaterial.Pointer.ToInt64(), anchorPointer))
            {
                Label.fontSharedMaterial = anchorMaterial;
                materialChanged = true;
                // After a swap, labelMaterial points at the new material, so the shader check
                // below compares the material the clone now uses.
                labelMaterial = anchorMaterial;
            }

            // The shader check needs both materials. A missing one ends the method with only the
            // material flag set.
            if (labelMaterial == null || anchorMaterial == null)
            {
                return;
            }

            long labelShader = 0;
            long anchorShader = 0;
            try
            {
                // Each shader pointer is read in its own try, so an unreadable shader counts as 0
                // without hiding the other side.
                labelShader = labelMaterial.shader == null ? 0 : labelMaterial.shader.Pointer.ToInt64();
            }
            catch { labelShader = 0; }

            try
            {
                anchorShader = anchorMaterial.shader == null ? 0 : anchorMaterial.shader.Pointer.ToInt64();
            }
            catch { anchorShader = 0; }

            if (SurfaceSync.NeedsShaderSync(labelShader, anchorShader))
            {
                // Reassign so the label picks up the anchor material's shader.
                Label.fontSharedMaterial = anchorMaterial;
                shaderChanged = true;
            }
        }
        catch
        {
            // retried next tick
        }
    }

    private void CopyFontFrom(TextMeshPro anchor, TimerStyle style)
    {
        if (Label == null)
        {
            return;
        }

        // Each property is copied in its own try, so one failing native read or write does not
        // stop the rest.
        try { if (anchor.font != null) { Label.font = anchor.font; } }
        catch { }
        try
        {
            Material material = anchor.fontSharedMaterial;
            if (material != null)
            {
                // The shared material is preferred. Without one, the clone falls back to its
                // font's default material.
                Label.fontSharedMaterial = material;
            }
            else if (Label.font != null)
            {
                Label.fontSharedMaterial = Label.font.material;
            }
        }
        catch { }
        // The copied size is also stored in _fontSize, which EffectiveFontSize uses for the rect
        // width.
        try { Label.fontSize = anchor.fontSize; _fontSize = anchor.fontSize; }
        catch { }
        ResetFontFit();
        try { Label.fontStyle = anchor.fontStyle; }
        catch { }
        // The clone uses fixed settings: left aligned, single line, no auto-sizing, overflow
        // allowed, no raycasts and no rich text. The text grows rightward from the left pivot and
        // is shown literally.
        try { Label.alignment = TextAlignmentOptions.Left; }
        catch { }
        try { Label.enableWordWrapping = false; }
        catch { }
        try { Label.enableAutoSizing = false; }
        catch { }
        try { Label.overflowMode = TextOverflowModes.Overflow; }
        catch { }
        try { Label.raycastTarget = false; }
        catch { }
        try { Label.richText = false; }
        catch { }
        // The starting colour is derived from the native label's colour through the style's
        // neutral tone.
        try { Label.color = style.Neutral(anchor.color); }
        catch { }
    }

    /// <summary>
    /// Pins our label to the anchor's point anchor with a left-middle pivot and
    /// sizes it from the font size and the anchor's native height. sizeDelta is
    /// only written when something changed, so TMP does not rebuild for nothing.
    /// </summary>
    private void ApplyRectStyle(TextMeshPro anchor, RectTransform anchorRect, TimerStyle style)
    {
        if (_labelRect == null || anchorRect == null)
        {
            return;
        }

        try
        {
            bool changed = false;
            // Setting anchorMin and anchorMax to the same point makes sizeDelta equal the rect's
            // actual size, so the size written below is the label's real width and height.
            Vector2 point = PointAnchorOf(anchorRect);
            if (!TimerLayout.SameAnchor(_labelRect.anchorMin.x, point.x)
                || !TimerLayout.SameAnchor(_labelRect.anchorMin.y, point.y)
                || !TimerLayout.SameAnchor(_labelRect.anchorMax.x, point.x)
                || !TimerLayout.SameAnchor(_labelRect.anchorMax.y, point.y))
            {
                _labelRect.anchorMin = point;
                _labelRect.anchorMax = point;
                changed = true;
            }

            // Pivot (0, 0.5) makes anchoredPosition.x the label's left edge, which the column
            // placement code relies on.
            if (!TimerLayout.SameAnchor(_labelRect.pivot.x, 0.0f)
                || !TimerLayout.SameAnchor(_labelRect.pivot.y, 0.5f))
            {
                _labelRect.pivot = new Vector2(0.0f, 0.5f);
                changed = true;
            }

            // The width comes from the effective font size and the style's ratio and minimum. The
            // height is capped by LabelHeight.
            float fontSize = EffectiveFontSize(anchor);
            Vector2 size = new Vector2(
                TimerLayout.LabelWidth(fontSize, style.WidthRatio, style.MinWidth),
                LabelHeight(anchorRect.rect.height, fontSize));
            // A changed anchor or pivot forces the size write. Otherwise it is skipped within
            // SameAnchor's tolerance.
            if (changed
                || !TimerLayout.SameAnchor(_labelRect.sizeDelta.x, size.x)
                || !TimerLayout.SameAnchor(_labelRect.sizeDelta.y, size.y))
            {
                _labelRect.sizeDelta = size;
            }
        }
        catch
        {
            // Keep the previous rect.
        }
    }

    /// <summary>
    /// Activates the host for a mesh rebuild while keeping the renderer off.
    /// </summary>
    private void ActivateForMeshBuild()
    {
        if (Label == null)
        {
            return;
        }

        // The renderer is turned off on both sides of the activation, so the host is active for
        // the rebuild but never draws an unverified mesh.
        DisableRendererOnly();
        try
        {
            if (!Label.gameObject.activeSelf)
            {
                Label.gameObject.SetActive(true);
            }
        }
        catch (Exception ex)
        {
            // Failures are reported with a short tag and the exception type, and the caller
            // carries on.
            ReportInvalidMesh("activate:" + ex.GetType().Name);
        }

        DisableRendererOnly();
    }

    private void DisableRendererOnly()
    {
        if (Label == null)
        {
            return;
        }

        try
        {
            Renderer renderer = Label.renderer;
            if (renderer != null && renderer.enabled)
            {
                renderer.enabled = false;
            }
        }
        catch
        {
            // nothing we can do
        }
    }

    private void ForceMeshUpdate()
    {
        if (Label == null)
        {
            return;
        }

        // A rebuild needs an active object.
        if (VisibilityPolicy.HasText(_text))
        {
            ActivateForMeshBuild();
        }

        // The three steps are tried separately, each with its own tag, so a failing step does not
        // prevent the next one from running.
        try { Label.havePropertiesChanged = true; }
        catch (Exception ex) { ReportInvalidMesh("props:" + ex.GetType().Name); }
        try { Label.SetAllDirty(); }
        catch (Exception ex) { ReportInvalidMesh("dirty:" + ex.GetType().Name); }
        // TMP's two true arguments rebuild regardless of active state and force the text to be
        // parsed again.
        try { Label.ForceMeshUpdate(true, true); }
        catch (Exception ex) { ReportInvalidMesh("force:" + ex.GetType().Name); }
    }

    /// <summary>
    /// Rebuilds the mesh until it is valid, within the retry budget. Never shows
    /// the label itself, so no invalid mesh can flash.
    /// </summary>
    private void EnsureMesh()
    {
        if (Label == null)
        {
            return;
        }

        // Retries apply only while there is text, and only while VisibilityPolicy allows another
        // attempt for the current count.
        if (!VisibilityPolicy.HasText(_text))
        {
            return;
        }

        if (!VisibilityPolicy.CanRetryMesh(_meshRetries))
        {
            return;
        }

        // Once the policy would show the current counts, nothing more is done. Showing is left to
        // ShowOnlyWhenValid.
        if (VisibilityPolicy.CanShow(CharacterCount(), VertexCount()))
        {
            return;
        }

        DisableRendererOnly();
        // Each failed check spends one retry before rebuilding. Example: after Apply resets the
        // count to 0, three ticks with an empty mesh raise it to 3.
        _meshRetries = _meshRetries + 1;
        ForceMeshUpdate();
    }

    private void HideRenderer()
    {
        if (Label == null)
        {
            return;
        }

        // Turns the renderer off first and then deactivates the host. Each step is guarded
        // independently.
        DisableRendererOnly();
        try
        {
            if (Label.gameObject.activeSelf)
            {
                Label.gameObject.SetActive(false);
            }
        }
        catch
        {
            // nothing we can do
        }
    }

    private void ClearMeshSafe()
    {
        if (Label == null)
        {
            return;
        }

        // The no-argument ClearMesh is tried first. Only if it throws is the overload with false
        // tried, and each failure is reported with its own tag.
        try
        {
            Label.ClearMesh();
            return;
        }
        catch (Exception ex)
        {
            ReportInvalidMesh("clear:" + ex.GetType().Name);
        }

        try { Label.ClearMesh(false); }
        catch (Exception ex) { ReportInvalidMesh("clear2:" + ex.GetType().Name); }
    }

    private void HideAndClear()
    {
        HideRenderer();
        // Counts of -1 mean unreadable and 0 means empty; only a positive count triggers a clear.
        if (CharacterCount() > 0 || VertexCount() > 0)
        {
            ClearMeshSafe();
        }

        // Hiding disarms any pending visible sample, so a later show starts a fresh timestamp.
        _visibleSampleArmed = false;
    }

    private bool ShowOnlyWhenValid(float now)
    {
        if (Label == null)
        {
            return false;
        }

        int characters = CharacterCount();
        int vertices = VertexCount();
        // The policy weighs whether there is text against the current character and vertex counts.
        // On refusal, the clone stays hidden and its mesh is cleared.
        if (!VisibilityPolicy.ShouldShow(!string.IsNullOrEmpty(_text), characters, vertices))
        {
            DisableRendererOnly();
            if (vertices > 0 || characters > 0)
            {
                ClearMeshSafe();
            }

            // The refusal note carries both counts and goes through the capped ReportInvalidMesh.
            ReportInvalidMesh("chars=" + characters + " vtx=" + vertices);
            return false;
        }

        try
        {
            // The renderer is enabled before the host is activated, and each write is guarded on
            // its own so a failure is retried next tick.
            Renderer renderer = Label.renderer;
            if (renderer != null && !renderer.enabled)
            {
                renderer.enabled = true;
            }
        }
        catch
        {
            // retried next tick
        }

        try
        {
            if (!Label.gameObject.activeSelf)
            {
                Label.gameObject.SetActive(true);
            }
        }
        catch
        {
            // retried next tick
        }

        // The first show of a label arms the sample with its time. TakeVisibleSample decides later
        // whether the sample is reported.
        if (!SampleLogged && !_visibleSampleArmed)
        {
            _visibleSampleArmed = true;
            _shownAt = now;
        }

        return true;
    }

    /// <summary>
    /// Re-reads the native slot's layout: local scale, font size, rect style and
    /// point anchor. This follows the native label while the bar scrolls or the
    /// resolution changes.
    /// </summary>
    public void SyncLayout(TimerStyle style)
    {
        if (Label == null || Anchor == null)
        {
            return;
        }

        try
        {
            // The rect casts are recovered lazily. If either transform cannot be cast, the clone
            // cannot be placed and is destroyed.
            if (_anchorRect == null)
            {
                _anchorRect = Anchor.transform.TryCast<RectTransform>();
            }

            if (_labelRect == null)
            {
                _labelRect = Label.transform.TryCast<RectTransform>();
            }

            if (_anchorRect == null || _labelRect == null)
            {
                DestroyLabel();
                return;
            }

            // Order matters: FitFontToNative may change _fontSize, which ApplyRectStyle then uses
            // through EffectiveFontSize to size the rect.
            SyncLocalScale();
            FitFontToNative();
            ApplyRectStyle(Anchor, _anchorRect, style);
            // The point anchor is written once more outside ApplyRectStyle's own try block, with
            // the same tolerance check.
            Vector2 point = PointAnchorOf(_anchorRect);
            if (!TimerLayout.SameAnchor(_labelRect.anchorMin.x, point.x)
                || !TimerLayout.SameAnchor(_labelRect.anchorMin.y, point.y)
                || !TimerLayout.SameAnchor(_labelRect.anchorMax.x, point.x)
                || !TimerLayout.SameAnchor(_labelRect.anchorMax.y, point.y))
            {
                _labelRect.anchorMin = point;
                _labelRect.anchorMax = point;
            }
        }
        catch
        {
            // Any exception during layout destroys the clone, so a broken label is never left
            // half-placed.
            DestroyLabel();
        }
    }

    /// <summary>Syncs the layout and places the label without a shared column edge.</summary>
    public void SyncTransform(TimerStyle style)
    {
        SyncLayout(style);
        // NaN makes TrySharedColumnLocal decline, so the label is placed from its own native
        // geometry.
        PlaceOnColumn(style, float.NaN);
    }

    /// <summary>
    /// Places the label horizontally from the shared column edge (world x); when
    /// that is NaN, falls back to this row's own native geometry. The vertical
    /// position follows the native label.
    /// </summary>
    public void PlaceOnColumn(TimerStyle style, float columnWorldX)
    {
        if (Label == null || Anchor == null || _anchorRect == null || _labelRect == null)
        {
            return;
        }

        try
        {
            Vector2 nativePos = _anchorRect.anchoredPosition;
            Rect nativeBounds = _anchorRect.rect;
            Vector2 nativePivot = _anchorRect.pivot;
            // The gap scales with the native font size and is clamped by the style's minimum and
            // maximum.
            float gap = TimerLayout.Gap(Anchor.fontSize, style.GapRatio, style.MinGap, style.MaxGap);

            // The current x stays in place if neither the shared column nor the fallback can
            // produce a position.
            float anchoredX = _labelRect.anchoredPosition.x;
            if (TrySharedColumnLocal(columnWorldX, out float sharedX))
            {
                anchoredX = sharedX;
            }
            else if (TryFallbackAnchoredX(style, nativePos.x, nativeBounds, nativePivot.x, gap, out float fbX))
            {
                anchoredX = fbX;
            }

            // Vertical position mirrors the native label.
            _labelRect.anchoredPosition = new Vector2(
                anchoredX,
                TimerLayout.LabelAnchoredY(nativePos.y, nativeBounds.height, nativePivot.y));
        }
        catch
        {
            // A failure while placing destroys the clone rather than leaving it at a stale
            // position.
            DestroyLabel();
        }
    }

    /// <summary>Native glyph left edge in world x.</summary>
    public bool TryMeasureNativeLeftEdge(out float worldX)
    {
        return TmpColumnProbe.TryMeasureLeftEdge(Anchor, _anchorRect, out worldX);
    }

    /// <summary>
    /// Column vote components: the native glyph left edge, and this row's label
    /// width and gap scaled by the label's lossy x scale.
    /// </summary>
    public bool TryMeasureColumnVote(TimerStyle style, out float nameLeftEdge, out float labelWidth, out float gap)
    {
        nameLeftEdge = 0.0f;
        labelWidth = 0.0f;
        gap = 0.0f;
        if (Label == null || _labelRect == null)
        {
            return false;
        }

        // Only rows that currently show text cast a column vote.
        if (!VisibilityPolicy.HasText(_text))
        {
            return false;
        }

        if (!TryMeasureNativeLeftEdge(out nameLeftEdge))
        {
            return false;
        }

        if (!TryMeasureLabelWidthLocal(out float glyphWidth))
        {
            return false;
        }

        float labelScale;
        float fontSize;
        try
        {
            // The absolute lossy x scale turns the clone's local units into world units, matching
            // the world-space native edge.
            labelScale = Math.Abs(_labelRect.lossyScale.x);
            fontSize = Anchor == null ? 0.0f : Anchor.fontSize;
        }
        catch
        {
            return false;
        }

        if (float.IsNaN(labelScale) || float.IsInfinity(labelScale) || labelScale <= 0.0f)
        {
            return false;
        }

        float gapUnits = TimerLayout.Gap(fontSize, style.GapRatio, style.MinGap, style.MaxGap);
        // Example: a glyph width of 40 local units at a lossy scale of 0.01 votes a width of 0.4
        // world units. The gap is scaled the same way.
        labelWidth = glyphWidth * labelScale;
        gap = gapUnits * labelScale;
        // The vote counts only if both scaled values are finite.
        if (!float.IsNaN(labelWidth) && !float.IsInfinity(labelWidth)
            && !float.IsNaN(gap) && !float.IsInfinity(gap))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// This row's label width from its glyph bounds, falling back to the rect
    /// width. Returns false rather than a zero width when nothing is measurable.
    /// </summary>
    private bool TryMeasureLabelWidthLocal(out float width)
    {
        width = 0.0f;
        if (Label == null || _labelRect == null)
        {
            return false;
        }

        bool glyphOk = false;
        float glyph = 0.0f;
        try
        {
            Bounds bounds = Label.textBounds;
            // Rendered glyph bounds wider than 0.0001 are preferred because they follow the actual
            // text. The rect width is the fallback.
            if (bounds.size.x > 0.0001f && !float.IsNaN(bounds.size.x) && !float.IsInfinity(bounds.size.x))
            {
                glyph = bounds.size.x;
                glyphOk = true;
            }
        }
        catch
        {
            glyphOk = false;
        }

        if (glyphOk)
        {
            width = glyph > 0.0f ? glyph : 0.0f;
        }
        else
        {
            try
            {
                width = Math.Abs(_labelRect.rect.width);
            }
            catch
            {
                width = 0.0f;
            }
        }

        // A width that is zero, negative or not finite is reported as unmeasurable, not as zero.
        if (float.IsNaN(width) || float.IsInfinity(width) || width <= 0.0f)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Computes this row's anchoredPosition.x in the parent's local space from
    /// the shared column edge (world x).
    /// </summary>
    private bool TrySharedColumnLocal(float columnWorldX, out float anchoredX)
    {
        anchoredX = 0.0f;
        // NaN or infinity means there is no shared edge, and SyncTransform passes NaN on purpose.
        if (float.IsNaN(columnWorldX) || float.IsInfinity(columnWorldX))
        {
            return false;
        }

        try
        {
            RectTransform parent = ParentRect();
            if (parent == null)
            {
                return false;
            }

            Rect parentRect = parent.rect;
            Vector2 anchorPoint = _labelRect.anchorMin;

            // The world edge is converted using the parent's world x, lossy x scale, local xMin
            // and width, and the clone's x anchor. The result is the anchoredPosition.x for the
            // clone's left pivot.
            return TimerLayout.TryPlaceLeftEdge(
                columnWorldX,
                parent.position.x,
                parent.lossyScale.x,
                parentRect.xMin,
                parentRect.width,
                anchorPoint.x,
                out anchoredX);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Per-row placement from this row's own native geometry in the parent's
    /// local space. Used only when no shared column edge is available.
    /// </summary>
    private bool TryFallbackAnchoredX(
        TimerStyle style,
        float nativeAnchoredX,
        Rect nativeBounds,
        float nativePivotX,
        float gap,
        out float anchoredX)
    {
        anchoredX = 0.0f;
        try
        {
            RectTransform parent = ParentRect();
            if (parent == null)
            {
                return false;
            }

            Rect parentRect = parent.rect;
            Vector2 anchorPoint = _labelRect.anchorMin;

            // Measured label width when possible, otherwise the estimated cell width.
            float glyphWidth;
            // A measured width keeps the right edge tight to the text. The style estimate is used
            // only when nothing can be measured.
            if (!TryMeasureLabelWidthLocal(out glyphWidth))
            {
                glyphWidth = TimerLayout.LabelWidth(
                    EffectiveFontSize(Anchor),
                    style.WidthRatio,
                    style.MinWidth);
            }

            // Native edge position, preferring the measured glyph delta.
            float nativeEdgeLocal;
            // The glyph delta follows where the native text is actually drawn. The rect-based edge
            // is used only when the glyph bounds are unavailable.
            if (TryGlyphLeftDelta(out float glyphDelta))
            {
                nativeEdgeLocal = TimerLayout.LabelAnchoredXFromGlyph(nativeAnchoredX, glyphDelta, 0.0f);
            }
            else
            {
                nativeEdgeLocal = TimerLayout.LabelAnchoredX(nativeAnchoredX, nativeBounds.width, nativePivotX, 0.0f);
            }

            // The clone's right edge sits one gap left of the native edge, and subtracting the
            // anchor reference gives its anchored x. Example: edge 100, gap 6, width 40 and
            // reference -50 give 104.
            float refX = TimerLayout.AnchorReferenceLocalX(parentRect.xMin, parentRect.width, anchorPoint.x);
            float local = nativeEdgeLocal - gap - glyphWidth - refX;
            // A result that is not finite is rejected, so PlaceOnColumn keeps the current x.
            if (float.IsNaN(local) || float.IsInfinity(local))
            {
                return false;
            }

            anchoredX = local;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the clone's parent as a RectTransform, or null if there is no rect, no parent, a
    /// failed cast or an error.
    /// </summary>
    private RectTransform ParentRect()
    {
        try
        {
            if (_labelRect == null)
            {
                return null;
            }

            Transform parent = _labelRect.parent;
            if (parent == null)
            {
                return null;
            }

            return parent.TryCast<RectTransform>();
        }
        catch
        {
            return null;
        }
    }

    private void SyncLocalScale()
    {
        if (Label == null || !IsAlive(Anchor))
        {
            return;
        }

        Vector3 anchorScale;
        Vector3 labelScale;
        try
        {
            anchorScale = Anchor.transform.localScale;
            labelScale = Label.transform.localScale;
        }
        catch
        {
            return;
        }

        // Writes only when some axis differs by more than 0.0005, so tiny float drift causes no
        // transform change.
        if (SameScale(labelScale, anchorScale))
        {
            return;
        }

        try
        {
            Label.transform.localScale = anchorScale;
        }
        catch
        {
            // retried next tick
        }
    }

    private static bool SameScale(Vector3 left, Vector3 right)
    {
        return Math.Abs(left.x - right.x) <= 0.0005f
               && Math.Abs(left.y - right.y) <= 0.0005f
               && Math.Abs(left.z - right.z) <= 0.0005f;
    }

    private void FitFontToNative()
    {
        if (Label == null || !IsAlive(Anchor))
        {
            return;
        }

        float nativeFontSize;
        try
        {
            nativeFontSize = Anchor.fontSize;
        }
        catch
        {
            return;
        }

        if (float.IsNaN(nativeFontSize) || float.IsInfinity(nativeFontSize) || nativeFontSize <= 0.0f)
        {
            return;
        }

        // While the pending text is shown, no glyph heights are measured. The size is the native
        // size times the current scale.
        if (_text == TimerRowView.PendingText)
        {
            _nativeGlyphHeight = 0.0f;
            _labelGlyphHeight = 0.0f;
            ApplyFontSize(nativeFontSize * _fontScale);
            return;
        }

        float nativeHeight = 0.0f;
        float labelHeight = 0.0f;
        // All three checks must pass: both heights measurable and both labels on the same font
        // asset. A ratio across different fonts is not used.
        bool measured = MeasureGlyphHeight(Anchor, out nativeHeight);
        if (measured)
        {
            measured = MeasureGlyphHeight(Label, out labelHeight);
        }

        if (measured)
        {
            measured = SameFontAsNative();
        }

        _nativeGlyphHeight = measured ? nativeHeight : 0.0f;
        _labelGlyphHeight = measured ? labelHeight : 0.0f;
        if (measured)
        {
            // The scale only grows here, and only when the ratio exceeds 1.001. Example: scale 1
            // and ratio 1.2 give 1.2; scale 6 and ratio 2 give 12, capped at 8. ResetFontFit
            // restores 1.
            float glyphRatio = TimerLayout.FontScaleToMatchGlyphHeight(nativeHeight, labelHeight);
            if (glyphRatio > 1f + FontScaleEpsilon)
            {
                float nextScale = _fontScale * glyphRatio;
                _fontScale = nextScale > MaximumFontScale ? MaximumFontScale : nextScale;
            }
        }

        // Example: a native size of 20 at scale 1.2 asks for 24. ApplyFontSize skips the write if
        // that is within 0.01 of the current size.
        ApplyFontSize(nativeFontSize * _fontScale);
    }

    private static bool MeasureGlyphHeight(TextMeshPro text, out float height)
    {
        height = 0.0f;
        if (!IsAlive(text))
        {
            return false;
        }

        try
        {
            // The height is in world units, the text bounds times the lossy y scale, so labels
            // under differently scaled parents can be compared.
            float rawHeight = Math.Abs(text.textBounds.size.y);
            float scale = Math.Abs(text.transform.lossyScale.y);
            if (float.IsNaN(rawHeight) || float.IsInfinity(rawHeight) || rawHeight <= MinimumGlyphHeight)
            {
                return false;
            }

            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= MinimumGlyphHeight)
            {
                return false;
            }

            height = rawHeight * scale;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private bool SameFontAsNative()
    {
        try
        {
            TMP_FontAsset native = IsAlive(Anchor) ? Anchor.font : null;
            TMP_FontAsset label = Label == null ? null : Label.font;
            if (native == null || label == null)
            {
                return false;
            }

            // Same font means the same native asset pointer. Either side missing counts as
            // different.
            return native.Pointer == label.Pointer;
        }
        catch
        {
            return false;
        }
    }

    private void ApplyFontSize(float size)
    {
        if (Label == null)
        {
            return;
        }

        if (float.IsNaN(size) || float.IsInfinity(size) || size <= 0.0f)
        {
            return;
        }

        float current;
        try
        {
            current = Label.fontSize;
        }
        catch
        {
            return;
        }

        // Within 0.01 only the cached size is refreshed, avoiding a needless mesh rebuild.
        if (Math.Abs(current - size) <= FontSizeEpsilon)
        {
            _fontSize = current;
            return;
        }

        try
        {
            Label.fontSize = size;
        }
        catch
        {
            return;
        }

        _fontSize = size;
        // A new size resets the retries and forces a rebuild, since the old mesh was laid out at
        // the old size.
        _meshRetries = 0;
        ForceMeshUpdate();
    }

    /// <summary>
    /// Called whenever the font changes and on teardown. The next fit starts from scale 1 with no
    /// measured heights.
    /// </summary>
    private void ResetFontFit()
    {
        _fontScale = 1.0f;
        _nativeGlyphHeight = 0.0f;
        _labelGlyphHeight = 0.0f;
    }

    private string DescribeFontFit()
    {
        // Builds a diagnostic fragment that starts with a space so it can be appended directly.
        // Unreadable sizes print as 0.
        System.Text.StringBuilder builder = new System.Text.StringBuilder(96);
        float size = 0.0f;
        try
        {
            size = Label == null ? 0.0f : Label.fontSize;
        }
        catch
        {
            size = 0.0f;
        }

        float nativeSize = 0.0f;
        try
        {
            nativeSize = IsAlive(Anchor) ? Anchor.fontSize : 0.0f;
        }
        catch
        {
            nativeSize = 0.0f;
        }

        builder.Append(" fontSize=").Append(F(size));
        builder.Append(" native.fontSize=").Append(F(nativeSize));
        builder.Append(" nativeGlyphHeight=").Append(F(_nativeGlyphHeight));
        builder.Append(" labelGlyphHeight=").Append(F(_labelGlyphHeight));
        builder.Append(" fontScale=").Append(F(_fontScale));
        return builder.ToString();
    }

    /// <summary>
    /// The cached size wins when it is positive. Otherwise the anchor's current size is used, and 0
    /// if the anchor is null or unreadable.
    /// </summary>
    private float EffectiveFontSize(TextMeshPro anchor)
    {
        if (_fontSize > 0.0f)
        {
            return _fontSize;
        }

        try
        {
            return anchor == null ? 0.0f : anchor.fontSize;
        }
        catch
        {
            return 0.0f;
        }
    }

    public string DescribeGeometry()
    {
        RectTransform rect = _labelRect;
        if (rect == null)
        {
            return "label=none";
        }

        // Each field is read in its own try and printed as ? on failure, so one unreadable value
        // does not lose the rest of the line.
        System.Text.StringBuilder builder = new System.Text.StringBuilder(320);
        try
        {
            builder.Append("ancMin=").Append(V2(rect.anchorMin));
        }
        catch
        {
            builder.Append("ancMin=?");
        }

        try
        {
            builder.Append(" ancMax=").Append(V2(rect.anchorMax));
        }
        catch
        {
            builder.Append(" ancMax=?");
        }

        try
        {
            builder.Append(" pivot=").Append(V2(rect.pivot));
        }
        catch
        {
            builder.Append(" pivot=?");
        }

        try
        {
            builder.Append(" anchored=").Append(V2(rect.anchoredPosition));
        }
        catch
        {
            builder.Append(" anchored=?");
        }

        try
        {
            builder.Append(" sizeDelta=").Append(V2(rect.sizeDelta));
        }
        catch
        {
            builder.Append(" sizeDelta=?");
        }

        try
        {
            Rect bounds = rect.rect;
            builder.Append(" rect=")
                .Append(F(bounds.x)).Append(',')
                .Append(F(bounds.y)).Append(',')
                .Append(F(bounds.width)).Append(',')
                .Append(F(bounds.height));
        }
        catch
        {
            builder.Append(" rect=?");
        }

        try
        {
            Vector3 scale = rect.lossyScale;
            builder.Append(" scale=").Append(F(scale.x)).Append(',').Append(F(scale.y)).Append(',').Append(F(scale.z));
        }
        catch
        {
            builder.Append(" scale=?");
        }

        try
        {
            builder.Append(" active=").Append(rect.gameObject.activeInHierarchy ? "1" : "0");
        }
        catch
        {
            builder.Append(" active=?");
        }

        try
        {
            builder.Append(" enabled=").Append(Label != null && Label.enabled ? "1" : "0");
        }
        catch
        {
            builder.Append(" enabled=?");
        }

        try
        {
            Canvas canvas = Label == null ? null : Label.canvas;
            builder.Append(" canvas=").Append(canvas == null ? "none" : canvas.renderMode.ToString());
        }
        catch
        {
            builder.Append(" canvas=?");
        }

        try
        {
            CanvasGroup group = Label == null ? null : Label.GetComponentInParent<CanvasGroup>();
            builder.Append(" group=").Append(group == null ? "none" : F(group.alpha));
        }
        catch
        {
            builder.Append(" group=?");
        }

        try
        {
            Canvas canvas = Label == null ? null : Label.canvas;
            Camera camera = canvas == null ? null : canvas.worldCamera;
            Vector3 point = rect.position;
            // With a canvas camera the world point goes through that camera. Otherwise Unity's
            // utility is called with no camera.
            Vector3 screen = camera != null ? camera.WorldToScreenPoint(point)
                : RectTransformUtility.WorldToScreenPoint(null, point);
            builder.Append(" screen=").Append(F(screen.x)).Append(',').Append(F(screen.y));
        }
        catch
        {
            builder.Append(" screen=?");
        }

        try
        {
            if (Label != null)
            {
                Bounds text = Label.textBounds;
                builder.Append(" glyph=")
                    .Append(F(text.center.x)).Append(',')
                    .Append(F(text.center.y)).Append(',')
                    .Append(F(text.size.x)).Append(',')
                    .Append(F(text.size.y));
            }
        }
        catch
        {
            builder.Append(" glyph=?");
        }

        try
        {
            if (_anchorRect != null)
            {
                builder.Append(" native.anc=")
                    .Append(V2(_anchorRect.anchorMin)).Append("..")
                    .Append(V2(_anchorRect.anchorMax))
                    .Append(" pv=").Append(V2(_anchorRect.pivot));
            }
        }
        catch
        {
            // native side not readable right now, keeping only our own geometry
        }

        try
        {
            // Reports the last applied text, not Label.text, so it shows what this row believes it
            // set.
            builder.Append(" text='").Append(_text == null ? string.Empty : _text).Append("'");
        }
        catch
        {
            builder.Append(" text=?");
        }

        builder.Append(' ').Append(DescribeSurface());

        return builder.ToString();
    }

    /// <summary>Surface identity (renderer/material/font), no hierarchy walks.</summary>
    public string DescribeSurface()
    {
        if (Label == null)
        {
            return "surface=none";
        }

        // Reports counts, renderer state, font, material and shader names without walking the
        // hierarchy. Each read is guarded on its own.
        System.Text.StringBuilder builder = new System.Text.StringBuilder(160);
        builder.Append("chars=").Append(CharacterCount());
        builder.Append(" vtx=").Append(VertexCount());
        try
        {
            Renderer renderer = Label.renderer;
            builder.Append(" rend=").Append(renderer == null ? "none" : (renderer.enabled ? "1" : "0"));
            builder.Append(" vis=").Append(renderer == null ? "none" : (renderer.isVisible ? "1" : "0"));
        }
        catch
        {
            builder.Append(" rend=? vis=?");
        }

        try
        {
            builder.Append(" font=").Append(Label.font == null ? "none" : Label.font.name);
        }
        catch
        {
            builder.Append(" font=?");
        }

        try
        {
            Material material = Label.fontSharedMaterial;
            builder.Append(" mat=").Append(material == null ? "none" : material.name);
        }
        catch
        {
            builder.Append(" mat=?");
        }

        try
        {
            Material material = Label.fontSharedMaterial;
            builder.Append(" shader=").Append(material == null || material.shader == null ? "none" : material.shader.name);
        }
        catch
        {
            builder.Append(" shader=?");
        }

        return builder.ToString();
    }

    public string TakeVisibleSample(float now)
    {
        if (Label == null || Anchor == null)
        {
            return null;
        }

        // VisibilityPolicy decides from the logged and armed flags, the time since showing, the
        // active state and the mesh counts whether the sample is due.
        if (!VisibilityPolicy.CanReportVisibleSample(
                SampleLogged,
                _visibleSampleArmed,
                _shownAt,
                now,
                IsActiveInHierarchy(),
                CharacterCount(),
                VertexCount()))
        {
            return null;
        }

        // The note is produced at most once until SampleLogged is cleared by Invalidate or
        // RebindUiItem. The caller receives the string to log.
        SampleLogged = true;
        _visibleSampleArmed = false;
        return "[hud] slot " + Slot + " visible sample; " + DescribeVisibleState();
    }

    public string TakeInvalidMeshNote()
    {
        // Hands over the pending note and clears it, so each note is returned once. Later reports
        // before a take overwrite the earlier one.
        string note = _pendingInvalidNote;
        _pendingInvalidNote = null;
        return note;
    }

    private void ReportInvalidMesh(string reason)
    {
        // At most three notes are recorded per label lifetime; DestroyLabel resets the count.
        if (_invalidMeshReports >= MaxInvalidMeshReports)
        {
            return;
        }

        _invalidMeshReports = _invalidMeshReports + 1;
        _pendingInvalidNote = "[hud] slot " + Slot + " label kept hidden; " + reason;
    }

    private bool IsActiveInHierarchy()
    {
        if (Label == null)
        {
            return false;
        }

        try
        {
            return Label.gameObject.activeInHierarchy;
        }
        catch
        {
            return false;
        }
    }

    public string DescribeVisibleState()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder(256);
        try
        {
            builder.Append("text='").Append(_text == null ? string.Empty : _text).Append('\'');
        }
        catch
        {
            builder.Append("text=?");
        }

        try
        {
            builder.Append(" activeInHierarchy=").Append(Label != null && Label.gameObject.activeInHierarchy ? "1" : "0");
        }
        catch
        {
            builder.Append(" activeInHierarchy=?");
        }

        builder.Append(" chars=").Append(CharacterCount());
        builder.Append(" vtx=").Append(VertexCount());

        try
        {
            Renderer renderer = Label == null ? null : Label.renderer;
            builder.Append(" rend=").Append(renderer == null ? "none" : (renderer.enabled ? "1" : "0"));
            builder.Append(" vis=").Append(renderer == null ? "none" : (renderer.isVisible ? "1" : "0"));
        }
        catch
        {
            builder.Append(" rend=? vis=?");
        }

        try
        {
            Mesh mesh = Label == null ? null : Label.mesh;
            if (mesh == null)
            {
                builder.Append(" bounds=none");
            }
            else
            {
                Bounds bounds = mesh.bounds;
                builder.Append(" bounds=")
                    .Append(F(bounds.center.x)).Append(',')
                    .Append(F(bounds.center.y)).Append(',')
                    .Append(F(bounds.size.x)).Append(',')
                    .Append(F(bounds.size.y));
            }
        }
        catch
        {
            builder.Append(" bounds=?");
        }

        try
        {
            Material labelMaterial = Label == null ? null : Label.fontSharedMaterial;
            builder.Append(" shader=").Append(labelMaterial == null || labelMaterial.shader == null ? "none" : labelMaterial.shader.name);
            Material anchorMaterial = IsAlive(Anchor) ? Anchor.fontSharedMaterial : null;
            builder.Append(" matShared=").Append(labelMaterial == null ? "none" : labelMaterial.name);
            builder.Append(" matInstance=").Append(labelMaterial == null || anchorMaterial == null ? "unknown" : (labelMaterial.Pointer == anchorMaterial.Pointer ? "shared" : "own"));
        }
        catch
        {
            builder.Append(" shader=? matShared=? matInstance=?");
        }

        builder.Append(DescribeFontFit());

        return builder.ToString();
    }

    public int MeshSignature()
    {
        // Packs the two presence checks into bits: 1 for characters and 2 for vertices. Example:
        // five characters and no vertices give 1. Unreadable counts of -1 give 0.
        int chars = CharacterCount() > 0 ? HasCharacters : 0;
        int verts = VertexCount() > 0 ? HasVertices : 0;
        return chars | verts;
    }

    /// <summary>
    /// Returns -1 when there is no label, no text info or the read throws, so callers can tell
    /// unreadable apart from an empty 0.
    /// </summary>
    public int CharacterCount()
    {
        if (Label == null)
        {
            return -1;
        }

        try
        {
            TMP_TextInfo info = Label.textInfo;
            return info == null ? -1 : info.characterCount;
        }
        catch
        {
            return -1;
        }
    }

    public int VertexCount()
    {
        if (Label == null)
        {
            return -1;
        }

        try
        {
            Mesh mesh = Label.mesh;
            return mesh == null ? -1 : mesh.vertexCount;
        }
        catch
        {
            return -1;
        }
    }

    public void Apply(TimerRowView view, TimerStyle style, float now, float? reserveRatio = null)
    {
        if (Label == null || Anchor == null)
        {
            return;
        }

        try
        {
            // An invisible view or one without text hides the clone, forgets the text and resets
            // the retries, so the next text starts fresh.
            if (!view.Visible || !VisibilityPolicy.HasText(view.Text))
            {
                HideAndClear();
                _text = null;
                _meshRetries = 0;
                return;
            }

            // On a text change the old mesh is hidden and cleared before the new text is set and
            // rebuilt, so the old glyphs cannot flash.
            if (_text != view.Text)
            {
                DisableRendererOnly();
                ClearMeshSafe();
                Label.text = view.Text;
                _text = view.Text;
                _meshRetries = 0;
                ForceMeshUpdate();
            }

            // _dirtyColor forces a colour write after creation or Hide. Otherwise the colour is
            // written whenever it changes: a new tone, a moved anchor colour, a changed ready
            // colour, the reserve tint or the reload blink.
            Color color = style.Tone(view.Tone, Anchor.color, reserveRatio, TimerColor.ReloadAlpha(reserveRatio, now));
            // The colour is written only on a dirty flag, a tone change or a different computed
            // colour, avoiding a write every tick.
            if (_dirtyColor || _tone != view.Tone || _color != color)
            {
                Label.color = color;
                _color = color;
                _tone = view.Tone;
                _dirtyColor = false;
            }

            // Once shown the work for this tick is done. Otherwise EnsureMesh spends a retry on
            // another rebuild.
            if (ShowOnlyWhenValid(now))
            {
                return;
            }

            EnsureMesh();
        }
        catch
        {
            // Any exception destroys the clone, and EnsureLabel rebuilds it later.
            DestroyLabel();
        }
    }

    public void Hide()
    {
        if (Label == null)
        {
            return;
        }

        try
        {
            HideAndClear();
            _text = null;
            _meshRetries = 0;
            // Hiding marks the colour dirty, so the next Apply rewrites it even if tone and colour
            // match the cached values.
            _dirtyColor = true;
        }
        catch
        {
            DestroyLabel();
        }
    }

    public void DestroyLabel()
    {
        // The label is captured before the fields are cleared, so all state is reset even if the
        // native teardown below throws.
        TextMeshPro label = Label;
        Label = null;
        Anchor = null;
        _labelRect = null;
        _anchorRect = null;
        _text = null;
        _tone = TimerRowTone.Neutral;
        _dirtyColor = true;
        // Retries go back to the limit and the latch is reset, matching a freshly built clone.
        _meshRetries = MeshRetryLimit;
        ResetFontFit();
        _fontSize = 0.0f;
        _visibleSampleArmed = false;
        _invalidMeshReports = 0;
        _pendingInvalidNote = null;
        _latch.Reset();

        if (label == null)
        {
            return;
        }

        try
        {
            // Renderer off and deactivation hide the object at once, because Unity's Destroy takes
            // effect later.
            Renderer renderer = label.renderer;
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }
        catch
        {
            // disabling is advisory before the native object is destroyed
        }

        try
        {
            if (label.gameObject.activeSelf)
            {
                label.gameObject.SetActive(false);
            }
        }
        catch
        {
            // destroy below removes the object anyway
        }

        try
        {
            label.ClearMesh();
        }
        catch
        {
            // disabling is the immediate cover; destroy removes the object later
        }

        try { UnityEngine.Object.Destroy(label.gameObject); }
        catch { /* nothing we can do if destroy fails */ }
    }

    public void Invalidate()
    {
        DestroyLabel();
        SampleLogged = false;
        // Beyond DestroyLabel, this also clears the logging flags and every piece of tracked
        // equipment, returning the row to its unbound state.
        MeshLogged = LogNever;
        Item = null;
        Kind = TimerKind.None;
        Tracker = null;
        Clock = null;
    }

    /// <summary>Drops the tracked equipment without destroying the cloned label.</summary>
    public void DetachItem()
    {
        Item = null;
        Kind = TimerKind.None;
        Tracker = null;
        Clock = null;
    }

    /// <summary>
    /// Clears the fire clock and the reload clock, so a fresh equipment instance
    /// does not inherit the timer of the one it replaced. The cloned label is kept.
    /// </summary>
    public void ResetTimer()
    {
        // Null-conditional calls, so a row without a tracker or clock is left alone.
        Tracker?.Reset();
        Clock?.Reset();
    }

    /// <summary>
    /// Rebinds this row to a new native inventory item: drops the tracked item
    /// and starts logging and the loss grace timers over.
    /// </summary>
    public void RebindUiItem(PUI_InventoryItem ui)
    {
        UiItem = ui;
        DetachItem();
        SampleLogged = false;
        MeshLogged = LogNever;
        SlotGrace.Clear(ref _itemLostSince);
        SlotGrace.Clear(ref _anchorLostSince);
    }

    /// <summary>
    /// Keeps a lost item, dead or still alive, for a short grace period before it counts as lost.
    /// </summary>
    public bool HoldThroughItemLoss(float now)
    {
        // With no item held there is nothing to keep through a loss.
        if (Item == null)
        {
            return false;
        }

        // The item is kept only until ItemGraceSeconds (0.25) have passed since the loss was first
        // seen; a slot that resolves again clears the loss timer through NoteItemPresent.
        float lost = SlotGrace.Elapsed(now, ref _itemLostSince);
        return SlotGrace.KeepPrevious(true, lost, ItemGraceSeconds);
    }

    public bool HoldThroughAnchorLoss(float now)
    {
        if (Label == null)
        {
            return false;
        }

        // Mirrors the item path for the native label with the shorter 0.18 AnchorGraceSeconds.
        // NoteAnchorPresent clears the loss time.
        float lost = SlotGrace.Elapsed(now, ref _anchorLostSince);
        return SlotGrace.KeepPrevious(true, lost, AnchorGraceSeconds);
    }

    public void NoteItemPresent()
    {
        SlotGrace.Clear(ref _itemLostSince);
    }

    public void NoteAnchorPresent()
    {
        SlotGrace.Clear(ref _anchorLostSince);
    }

    /// <summary>Point anchor derived from the native rect's anchors and pivot.</summary>
    private static Vector2 PointAnchorOf(RectTransform native)
    {
        return new Vector2(
            TimerLayout.PointAnchorX(native.anchorMin.x, native.anchorMax.x, native.pivot.x),
            TimerLayout.PointAnchorY(native.anchorMin.y, native.anchorMax.y, native.pivot.y));
    }

    private static float LabelHeight(float nativeHeight, float fontSize)
    {
        // Example: font size 14 and native height 40 give 28, the cap of twice the font size;
        // native height 20 gives 20; a non-positive or NaN height gives 14. A font size of 0 uses
        // 12.
        float fallback = fontSize > 0.0f ? fontSize : 12.0f;
        if (float.IsNaN(nativeHeight) || float.IsInfinity(nativeHeight) || nativeHeight <= 0.0f)
        {
            return fallback;
        }

        return nativeHeight > fallback * 2.0f ? fallback * 2.0f : nativeHeight;
    }

    private bool TryGlyphLeftDelta(out float delta)
    {
        delta = 0.0f;
        try
        {
            Bounds bounds = Anchor.textBounds;
            // Bounds narrower than the 0.0001 threshold count as no glyphs.
            if (bounds.size.x <= MinimumGlyphHeight)
            {
                return false;
            }

            Transform parent = _labelRect.parent;
            if (parent == null)
            {
                return false;
            }

            // Takes the glyph's left-middle point in world space, subtracts the anchor's world
            // position, and converts that vector into the clone's parent space. x is the offset
            // from the native pivot to the glyph edge.
            Vector3 glyphLeft = Anchor.transform.TransformPoint(new Vector3(bounds.min.x, bounds.center.y, 0.0f));
            Vector3 origin = Anchor.transform.position;
            Vector3 local = parent.InverseTransformVector(glyphLeft - origin);
            if (float.IsNaN(local.x) || float.IsInfinity(local.x))
            {
                return false;
            }

            delta = local.x;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private const string LabelObjectName = "EquipmentTimersLabel";
    /// <summary>
    /// Used as the retry count for a new clone and after teardown, so EnsureMesh starts at the
    /// limit.
    /// </summary>
    private const int MeshRetryLimit = 3;
    private const float FontScaleEpsilon = 0.001f;
    private const float FontSizeEpsilon = 0.01f;
    private const float MinimumGlyphHeight = 0.0001f;
    private const float MaximumFontScale = 8.0f;
    /// <summary>
    /// Font and material are compared once every 15 EnsureSurface calls unless the surface is
    /// marked dirty.
    /// </summary>
    private const int SurfaceCompareInterval = 15;
    private const float AdoptionDwell = 0.35f;
    private const float ItemGraceSeconds = 0.25f;
    private const float AnchorGraceSeconds = 0.18f;
    private const int MaxInvalidMeshReports = 3;
    /// <summary>
    /// The value MeshLogged takes after Invalidate or RebindUiItem.
    /// </summary>
    private const int LogNever = -1;
    private const int HasCharacters = 1;
    private const int HasVertices = 2;

    private static string F(float value)
    {
        if (float.IsNaN(value))
        {
            return "nan";
        }

        if (float.IsInfinity(value))
        {
            return "inf";
        }

        // Invariant culture with at most two decimals, so logs read the same everywhere. Example:
        // 3.14159 prints 3.14 and 2 prints 2.
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string V2(Vector2 value)
    {
        return F(value.x) + "," + F(value.y);
    }

    /// <summary>
    /// The last text written to the clone, or null while hidden. Apply compares against it to
    /// detect changes.
    /// </summary>
    private string _text;
    private TimerRowTone _tone;
    private Color _color;
    private bool _visibleSampleArmed;
    private int _invalidMeshReports;
    private string _pendingInvalidNote;
    private readonly AnchorLatch _latch = new AnchorLatch();
    /// <summary>
    /// NaN means no loss is in progress. SlotGrace records the first loss time here and clears it
    /// when the item or anchor is seen again.
    /// </summary>
    private float _itemLostSince = float.NaN;
    private float _anchorLostSince = float.NaN;
    /// <summary>
    /// The time the clone was first shown for the pending sample. It stays at negative infinity
    /// until ShowOnlyWhenValid arms it.
    /// </summary>
    private float _shownAt = float.NegativeInfinity;
    private bool _dirtyColor = true;
    private int _meshRetries = MeshRetryLimit;
    private int _surfaceTicks;
    private bool _surfaceDirty = true;
    private RectTransform _anchorRect;
    private RectTransform _labelRect;
    /// <summary>
    /// Zero means the size is not known yet, and EffectiveFontSize then falls back to the anchor.
    /// </summary>
    private float _fontSize;
    private float _fontScale = 1.0f;
    private float _nativeGlyphHeight;
    private float _labelGlyphHeight;

    /// <summary>
    /// Reset to LogNever by Invalidate and RebindUiItem, along with SampleLogged.
    /// </summary>
    public int MeshLogged { get; set; } = LogNever;
    /// <summary>
    /// The last reload band logged for this row and how many band changes were logged.
    /// </summary>
    public int ReloadLogKey { get; set; } = int.MinValue;
    public int ReloadLogCount { get; set; }
    /// <summary>
    /// True while the current scanner run has been logged.
    /// </summary>
    public bool ScannerLogActive { get; set; }
}
