/*
 * Writes a replacement string into a game TextMeshPro field and later puts back everything it
 * changed. Text ownership runs through NativeAmmoTextOverrideState: Apply records the game's text
 * on the first write, and Restore hands it back. A full Write binds the field, may activate it,
 * and applies the healthy style once. Every third full Write it also lifts opacity, re-asserts the
 * style and re-applies the anchor. WriteTextOnly does only the text and mesh work. SetAnchor needs
 * a field already bound by a write. Release undoes text, style, visible limit, opacity, anchor and
 * activation in that order.
 */
using SelroTra.EquipmentTimers.Diagnostics;
using SelroTra.EquipmentTimers.Timers;
using TMPro;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>
/// Writes replacement text into the native ammo field. It activates the field only
/// when the field is inactive, and it keeps the visible-character limit, styling,
/// opacity and right anchor. On release it restores the game's own values.
/// </summary>
internal sealed class NativeAmmoFieldWriter
{
    /// <summary>
    /// The field all restores target; it changes only after Release has been run against the
    /// previous field.
    /// </summary>
    private TextMeshPro _bound;
    /// <summary>
    /// Set only when this writer called SetActive(true), so Release hides only a field the game had
    /// left inactive itself.
    /// </summary>
    private bool _shownByUs;
    /// <summary>
    /// activeInHierarchy as seen at the end of the last full Write; WriteTextOnly does not update
    /// it.
    /// </summary>
    private bool _showed;
    /// <summary>
    /// Call counter for HeavyTickDue; Release zeroes it, so the first heavy pass after a new
    /// binding comes on the third full Write.
    /// </summary>
    private int _heavyTick;
    /// <summary>
    /// Forced mesh rebuilds spent on the current text; compared against MeshRetryLimit in
    /// EnsureMesh.
    /// </summary>
    private int _meshRetries;
    private string _meshText;
    /// <summary>
    /// Raised by the first WriteTextOnly after a full Write and cleared by the next full Write;
    /// each flip also zeroes the mesh retries.
    /// </summary>
    private bool _carriedTakeOver;
    /// <summary>
    /// Rendering state seen by the previous EnsureMesh call; a flip in either direction restores
    /// the full retry allowance.
    /// </summary>
    private bool _wasRendering;
    /// <summary>
    /// After eight forced rebuilds for the same text while rendering, EnsureMesh stops trying until
    /// the text or the rendering state changes.
    /// </summary>
    private const int MeshRetryLimit = 8;
    private readonly NativeAmmoTextOverrideState _state = new NativeAmmoTextOverrideState();
    // Style is taken over once (healthy snapshot at first sight) and its alpha is
    // re-asserted. The style found before the takeover is kept as live, so Release
    // restores what the game had.
    private bool _styled;
    /// <summary>
    /// Release does not clear the healthy style, so a field bound later receives the same style
    /// without a new capture.
    /// </summary>
    private NativeAmmoFieldStyle _healthy;
    private NativeAmmoFieldStyle _live;
    // maxVisibleCharacters is raised when it would clip the written text. The
    // game's own value is restored on release.
    private bool _maxVisibleChanged;
    private int _maxVisibleLive;
    // Opacity is lifted only when the field is near-transparent and no healthy
    // style is held. The previous values are restored on release.
    private bool _opacityChanged;
    private Color _colorLive;
    private float _textAlphaLive;
    // Right anchor: SetAnchor records the game's placement on first use, and
    // EnsureAnchored re-applies the target on the heavy cadence. Release restores
    // the placement unless the style restore already did.
    private bool _anchored;
    private Vector2 _anchorLive;
    /// <summary>
    /// NaN while no target is held; ApplyAnchor is reached only when _anchored is true, and
    /// SetAnchor sets that flag and a finite value together.
    /// </summary>
    private float _anchorLocalX = float.NaN;
    /// <summary>
    /// Example: with target 120.0, a field at 120.3 is left alone, while a field at 121.0 is moved
    /// back to 120.0.
    /// </summary>
    private const float RenewSlackX = 0.5f;

    /// <summary>
    /// Returns true on the 3rd, 6th, 9th... call since the last Release.
    /// </summary>
    private bool HeavyTickDue()
    {
        _heavyTick++;
        return _heavyTick % 3 == 0;
    }

    internal TextMeshPro Bound => _bound;
    /// <summary>
    /// Requires both a bound field and live text ownership, so a field bound without a successful
    /// Apply does not count.
    /// </summary>
    internal bool Active => _bound != null && _state.Active;
    /// <summary>
    /// Counts how often the game replaced our text underneath; Reset does not clear it.
    /// </summary>
    internal int Reverts => _state.Reverts;
    /// <summary>
    /// Covers presentation changes only; text ownership is tracked separately by Active.
    /// </summary>
    internal bool NeedsRestore => _styled || _opacityChanged || _maxVisibleChanged || _anchored;

    internal bool LastWriteShowed => _showed;

    /// <summary>
    /// Seeds the healthy style. A healthy style already held wins.
    /// </summary>
    internal void SeedStyle(NativeAmmoFieldStyle style)
    {
        // An invalid style is ignored. A seed that arrives after the field is already styled takes
        // effect only on the next binding, because Write applies _healthy only while _styled is
        // false.
        if (style.Valid && !_healthy.Valid) _healthy = style;
    }

    internal static bool TryReadStyle(TextMeshPro field, out NativeAmmoFieldStyle style)
    {
        // The out value stays default (Valid false) on every failure path, so callers can test
        // Valid instead of the return value.
        style = default;
        if (!TimerSlotRow.IsAlive(field)) return false;
        try
        {
            // TryCast gives null when the transform is not a RectTransform; the position could not
            // be captured, so no style is reported.
            var rect = field.transform.TryCast<RectTransform>();
            if (rect == null) return false;
            style.FontSize = field.fontSize;
            style.AutoSize = field.enableAutoSizing;
            style.Alignment = field.alignment;
            style.AnchoredPosition = rect.anchoredPosition;
            style.Color = field.color;
            style.FaceColor = field.faceColor;
            style.Valid = true;
            return true;
        }
        catch
        {
            style = default;
            return false;
        }
    }

    private static bool TryWriteStyle(TextMeshPro field, NativeAmmoFieldStyle style)
    {
        // A default snapshot has Valid false, so Release passing an uncaptured _live writes
        // nothing.
        if (!style.Valid || !TimerSlotRow.IsAlive(field)) return false;
        try
        {
            var rect = field.transform.TryCast<RectTransform>();
            if (rect == null) return false;
            field.fontSize = style.FontSize;
            field.enableAutoSizing = style.AutoSize;
            field.alignment = style.Alignment;
            rect.anchoredPosition = style.AnchoredPosition;
            field.color = style.Color;
            field.faceColor = style.FaceColor;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the replacement into the field and activates the field when it is
    /// inactive. Releases when the candidate changes or an exception is caught.
    /// Returns whether the text was written.
    /// </summary>
    internal bool Write(TextMeshPro candidate, string replacement)
    {
        // The old field is released before the candidate is checked, so a dead or empty call still
        // gives the previous field back its own text and style.
        if (!SameField(_bound, candidate)) Release();
        if (!TimerSlotRow.IsAlive(candidate) || string.IsNullOrEmpty(replacement)) return false;
        _bound = candidate;
        // With no text owned, the retry allowance starts over for this binding.
        if (!_state.Active) _meshRetries = 0;
        // A full Write after text-only writes takes the cadence back and restores the full mesh
        // retry allowance.
        if (_carriedTakeOver)
        {
            _carriedTakeOver = false;
            _meshRetries = 0;
        }

        try
        {
            bool hierarchyActive;
            try
            {
                // activeInHierarchy is false when any parent is inactive. In that case the field
                // is switched on only when it is itself inactive, and an inactive parent is left
                // as it is.
                hierarchyActive = candidate.gameObject.activeInHierarchy;
            }
            catch
            {
                hierarchyActive = false;
            }

            if (hierarchyActive)
            {
                // Take the healthy style from the first active candidate when none is held.
                if (!_styled && !_healthy.Valid && TryReadStyle(candidate, out var seen)) _healthy = seen;
            }
            else if (!candidate.gameObject.activeSelf)
            {
                // Recording _shownByUs here is what lets Release switch the field back off.
                candidate.gameObject.SetActive(true);
                _shownByUs = true;
            }

            // Runs once per binding. The game's current style is read into _live first, so Release
            // can put it back. If that read fails, _live stays invalid and Release restores no
            // style. A field already moved by SetAnchor keeps the placement recorded there.
            if (_healthy.Valid && !_styled)
            {
                TryReadStyle(candidate, out _live);
                if (_anchored) _live.AnchoredPosition = _anchorLive;
                _styled = TryWriteStyle(candidate, _healthy);
            }

            var prev = candidate.text;
            // The replacement is non-empty here, so Apply returns it unchanged; Apply also records
            // the game's text, or re-records it when the game changed the field.
            var applied = _state.Apply(prev, replacement);
            // When the text already matches, the assignment is skipped, so repeated identical
            // writes set no property.
            if (!string.Equals(prev, applied, System.StringComparison.Ordinal)) candidate.text = applied;
            // Uses the written length, so a limit of 3 with "100%" (4 characters) is raised.
            EnsureVisibleCharacters(candidate, applied.Length);

            // Opacity, style and anchor checks run on every third full write only, while the text
            // is kept current on every call.
            if (HeavyTickDue())
            {
                EnsureOpaque(candidate);
                ReassertStyle(candidate);
                EnsureAnchored(candidate);
            }
            EnsureMesh(candidate, applied);
            try
            {
                // Read after the possible SetActive, so it reflects whether the field really shows
                // now.
                _showed = candidate.gameObject.activeInHierarchy;
            }
            catch
            {
                _showed = false;
            }
            return true;
        }
        catch
        {
            // Any failure gives up the whole binding, and Release puts back what was changed so
            // far.
            Release();
            return false;
        }
    }

    /// <summary>
    /// Text-only write for the per-frame cadence. It does no style, visible-character,
    /// opacity or anchor work. The full <see cref="Write"/> keeps that work on its
    /// own cadence.
    /// </summary>
    internal bool WriteTextOnly(TextMeshPro candidate, string replacement)
    {

        // Unlike Write, aliveness is checked before Release, so a dead or empty call here leaves
        // the current binding and its overrides in place.
        if (!TimerSlotRow.IsAlive(candidate) || string.IsNullOrEmpty(replacement)) return false;

        if (!SameField(_bound, candidate)) Release();

        _bound = candidate;

        if (!_state.Active) _meshRetries = 0;

        // Only the first text-only write after a full Write zeroes the retries; later text-only
        // writes keep counting.
        if (!_carriedTakeOver)
        {
            _carriedTakeOver = true;
            _meshRetries = 0;
        }

        try
        {
            bool hierarchyActive;

            try
            {
                hierarchyActive = candidate.gameObject.activeInHierarchy;
            }
            catch
            {
                hierarchyActive = false;
            }

            // Same activation rule as Write, but no style is captured, because styling stays on
            // the full cadence.
            if (!hierarchyActive && !candidate.gameObject.activeSelf)
            {

                candidate.gameObject.SetActive(true);
                _shownByUs = true;
            }

            var prev = candidate.text;
            var applied = _state.Apply(prev, replacement);

            if (!string.Equals(prev, applied, System.StringComparison.Ordinal)) candidate.text = applied;

            EnsureMesh(candidate, applied);
            return true;
        }
        catch
        {
            Release();
            return false;
        }
    }

    /// <summary>
    /// Counters and the binding are cleared before anything is touched. Each flag is dropped even
    /// when the field is dead, so the next binding starts clean. A second call with nothing bound
    /// only resets state.
    /// </summary>
    internal void Release()
    {
        _heavyTick = 0;
        _meshRetries = 0;
        _meshText = null;
        _carriedTakeOver = false;
        _wasRendering = false;
        // The field is kept in a local while _bound is cleared, so Active already reads false
        // while the restores run.
        var toRestore = _bound;
        _bound = null;

        bool styleRestored = false;
        if (TimerSlotRow.IsAlive(toRestore))
        {
            try
            {
                var current = toRestore.text;
                // Gives the recorded game text when our replacement is still on the field,
                // otherwise the game's current text, which is then left as it is.
                var restored = _state.Restore(current);
                if (!string.Equals(current, restored, System.StringComparison.Ordinal)) toRestore.text = restored;
            }
            catch
            {
                // If reading or writing the text fails, ownership is dropped without touching the
                // field again.
                _state.Reset();
            }
        }
        else
        {
            _state.Reset();
        }

        if (_styled)
        {
            _styled = false;
            // _live includes anchoredPosition from before the takeover, so a successful style
            // restore also puts back the game's placement, and the anchor step below is skipped.
            styleRestored = TryWriteStyle(toRestore, _live);
        }

        if (_maxVisibleChanged)
        {
            _maxVisibleChanged = false;
            try
            {
                // The game's own limit recorded by EnsureVisibleCharacters; the 99999 override is
                // removed.
                if (TimerSlotRow.IsAlive(toRestore)) toRestore.maxVisibleCharacters = _maxVisibleLive;
            }
            catch
            {
                // Presentation only.
            }
        }

        if (_opacityChanged)
        {
            _opacityChanged = false;
            try
            {
                if (TimerSlotRow.IsAlive(toRestore))
                {
                    // Only the alpha channel is restored; the current RGB is kept as the game has
                    // it now.
                    var color = toRestore.color;
                    color.a = _colorLive.a;
                    toRestore.color = color;
                    toRestore.alpha = _textAlphaLive;
                }
            }
            catch
            {
                // Presentation only.
            }
        }

        if (_anchored)
        {
            _anchored = false;
            _anchorLocalX = float.NaN;
            // When the style restore did not run or failed, the placement recorded by the first
            // SetAnchor is written back instead.
            if (!styleRestored)
            {
                try
                {
                    var rect = TimerSlotRow.IsAlive(toRestore) ? toRestore.transform.TryCast<RectTransform>() : null;
                    if (rect != null) rect.anchoredPosition = _anchorLive;
                }
                catch
                {
                }
            }
        }

        // A field the game activated itself is never hidden here.
        if (!_shownByUs) return;
        _shownByUs = false;
        try
        {
            if (TimerSlotRow.IsAlive(toRestore)) toRestore.gameObject.SetActive(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Raises maxVisibleCharacters to 99999 when the current limit would clip the
    /// written text. The game's own value is kept for release.
    /// </summary>
    private void EnsureVisibleCharacters(TextMeshPro field, int needed)
    {
        if (needed <= 0 || !TimerSlotRow.IsAlive(field)) return;
        try
        {
            int current = field.maxVisibleCharacters;
            // Example: a limit of 3 with 4 characters needed records 3 and sets 99999; later calls
            // see 99999 and return at once.
            if (current >= needed) return;
            // Only the first game value is recorded, so repeated raises still restore the original
            // limit.
            if (!_maxVisibleChanged)
            {
                _maxVisibleLive = current;
                _maxVisibleChanged = true;
            }

            field.maxVisibleCharacters = 99999;
        }
        catch
        {
            // Presentation only.
        }
    }

    /// <summary>
    /// Re-asserts the healthy color and face color when the game has faded them
    /// well below the healthy alpha.
    /// </summary>
    private void ReassertStyle(TextMeshPro field)
    {
        if (!_styled || !_healthy.Valid || !TimerSlotRow.IsAlive(field)) return;
        try
        {
            // Color alpha is a float from 0 to 1. Example: with healthy alpha 0.8, a field at 0.3
            // (below 0.4) is reset, while one at 0.5 is left alone.
            if (_healthy.Color.a > 0.01f && field.color.a < _healthy.Color.a * 0.5f) field.color = _healthy.Color;
            // Face color alpha is a byte from 0 to 255 with a slack of 8. Example: healthy 255
            // with a field at 240 resets (248 < 255), while a field at 250 stays.
            if (_healthy.FaceColor.a > 8 && field.faceColor.a + 8 < _healthy.FaceColor.a) field.faceColor = _healthy.FaceColor;
        }
        catch
        {
            // Presentation only.
        }
    }

    /// <summary>
    /// Last-resort opacity lift, used only while no healthy style is held. A
    /// near-transparent color or text alpha is raised to opaque, and the previous
    /// values are kept for release.
    /// </summary>
    private void EnsureOpaque(TextMeshPro field)
    {
        // Runs at most once per binding. It is skipped while styled, because ReassertStyle then
        // looks after alpha.
        if (_opacityChanged || _styled || !TimerSlotRow.IsAlive(field)) return;
        try
        {
            var color = field.color;
            float textAlpha = field.alpha;
            // Nothing happens unless the color alpha or the text alpha is below 0.01.
            if (color.a >= 0.01f && textAlpha >= 0.01f) return;
            // Both values are recorded even when only one is low, so Release writes back both.
            _colorLive = color;
            _textAlphaLive = textAlpha;
            if (color.a < 1f)
            {
                color.a = 1f;
                field.color = color;
            }

            if (textAlpha < 1f) field.alpha = 1f;

            _opacityChanged = true;
        }
        catch
        {
            // Opacity is presentation only.
        }
    }

    /// <summary>
    /// Moves the bound field so that its rect's right edge lands at the given world X.
    /// The game's placement is recorded on first use so that release can restore it.
    /// </summary>
    internal void SetAnchor(float targetWorldRight)
    {
        // Needs a bound, live field, so it only has effect after a write in the same binding.
        if (!TimerSlotRow.IsAlive(_bound) || !IsFinite(targetWorldRight)) return;
        try
        {
            var rect = _bound.transform.TryCast<RectTransform>();
            if (rect == null) return;
            var parent = rect.parent;
            // The parent's world X scale turns a world-space distance into the parent's local
            // units, which anchoredPosition uses.
            float parentScale = parent == null ? 1f : Mathf.Abs(parent.lossyScale.x);
            // A zero or near-zero scale would make the division in the local X calculation blow
            // up, so such a placement is skipped.
            if (!IsFinite(parentScale) || parentScale <= 0.0001f) return;
            var localRect = rect.rect;
            // World position of the rect's right edge at its vertical center.
            var worldRightEdge = _bound.transform.TransformPoint(new Vector3(localRect.xMax, localRect.center.y, 0f));
            if (!IsFinite(worldRightEdge.x)) return;
            // Example: anchored x 10, current right edge at world 4.0, target 5.0, parent scale
            // 0.01 gives 10 + 1.0 / 0.01 = 110.
            float localX = rect.anchoredPosition.x + (targetWorldRight - worldRightEdge.x) / parentScale;
            if (!IsFinite(localX)) return;
            // Only the first call records the game's position, so later retargets still restore
            // the original placement.
            if (!_anchored)
            {
                _anchorLive = rect.anchoredPosition;
                _anchored = true;
            }

            _anchorLocalX = localX;
            ApplyAnchor(rect);
        }
        catch
        {
            // Placement only.
        }
    }

    /// <summary>
    /// Re-applies the stored target on the heavy cadence, which moves the field back if its
    /// position has drifted from the target.
    /// </summary>
    private void EnsureAnchored(TextMeshPro field)
    {
        if (!_anchored || !TimerSlotRow.IsAlive(field)) return;
        try
        {
            var rect = field.transform.TryCast<RectTransform>();
            if (rect != null) ApplyAnchor(rect);
        }
        catch
        {
            // Placement only.
        }
    }

    private void ApplyAnchor(RectTransform rect)
    {
        try
        {
            var anchored = rect.anchoredPosition;
            // A field already within RenewSlackX of the target is not rewritten.
            if (Mathf.Abs(anchored.x - _anchorLocalX) < RenewSlackX) return;
            rect.anchoredPosition = new Vector2(_anchorLocalX, anchored.y);
        }
        catch
        {
            // Placement only.
        }
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Forces a mesh rebuild while the field is rendering and its mesh holds fewer
    /// characters than the text. The retries are capped per text value and are
    /// reset when rendering toggles or when the mesh covers the text.
    /// </summary>
    private void EnsureMesh(TextMeshPro field, string text)
    {
        if (string.IsNullOrEmpty(text) || !TimerSlotRow.IsAlive(field)) return;
        // A new text value restores the full retry allowance.
        if (!string.Equals(_meshText, text, System.StringComparison.Ordinal))
        {
            _meshText = text;
            _meshRetries = 0;
        }

        if (_meshRetries >= MeshRetryLimit) return;

        bool rendering;
        try
        {
            rendering = field.gameObject.activeInHierarchy;
        }
        catch
        {
            rendering = false;
        }

        // Restores the allowance when the field starts or stops rendering, so a field that has
        // just become visible gets fresh attempts.
        if (rendering != _wasRendering)
        {
            _wasRendering = rendering;
            _meshRetries = 0;
        }

        // Inactive fields are not rebuilt; the retries stay unspent until the field renders.
        if (!rendering) return;
        try
        {
            var info = field.textInfo;
            // A mesh that already holds at least as many characters as the text needs no rebuild,
            // and the count is cleared.
            if (info != null && info.characterCount >= text.Length)
            {
                _meshRetries = 0;
                return;
            }

            // Counted before the rebuild, so a rebuild that throws still uses up an attempt. The
            // arguments are TMP's ignoreActiveState and forceTextReparsing.
            _meshRetries++;
            field.ForceMeshUpdate(true, true);
            var rebuilt = field.textInfo;
            // A successful rebuild restores the allowance; a failed one leaves the count, so eight
            // failures stop further attempts.
            if (rebuilt != null && rebuilt.characterCount >= text.Length) _meshRetries = 0;
        }
        catch
        {
            // Rendering recovery only.
        }
    }

    private static bool SameField(TextMeshPro left, TextMeshPro right)
    {
        if (!TimerSlotRow.IsAlive(left) || !TimerSlotRow.IsAlive(right)) return false;
        try
        {
            // Compares native object pointers, so two managed wrappers of the same game object
            // count as the same field.
            return left.Pointer == right.Pointer;
        }
        catch
        {
            return false;
        }
    }
}
