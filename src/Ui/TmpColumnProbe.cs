/*
 * Finds the world-space horizontal edges of a TextMeshPro object, which lets rows be lined up
 * against a text column. It uses the rendered text bounds when any glyph width exists, and
 * otherwise falls back to the RectTransform rectangle. The chosen local point goes through the
 * text's transform, and non-finite results are rejected. Any exception from the native objects is
 * caught and reported as a false result rather than thrown. Liveness checks are delegated to
 * TimerSlotRow.
 */
using UnityEngine;
using TMPro;
using SelroTra.EquipmentTimers.Timers;

namespace SelroTra.EquipmentTimers.Ui;

internal static class TmpColumnProbe
{
    /// <summary>
    /// Bounds no wider than this are treated as having no glyphs, for example empty text, and the
    /// rect fallback is used instead.
    /// </summary>
    private const float MinGlyphWidth = 0.0001f;

    internal static bool TryMeasureLeftEdge(TextMeshPro text, RectTransform rect, out float worldX)
    {
        worldX = 0f;
        // The rect is required even when the text bounds turn out to be usable, so a null rect
        // always fails here.
        if (rect == null || !TimerSlotRow.IsAlive(text))
        {
            return false;
        }
        try
        {
            var local = text.textBounds;
            Vector3 point;
            if (local.size.x > MinGlyphWidth)
            {
                point = new Vector3(local.min.x, local.center.y, 0f);
            }
            else
            {
                var rectangle = rect.rect;
                // Written as a negated comparison so that a NaN width is rejected as well as zero
                // or negative widths.
                if (!(rectangle.width > 0f))
                {
                    return false;
                }
                point = new Vector3(rectangle.xMin, rectangle.center.y, 0f);
            }
            // TransformPoint applies the text's position, rotation and scale, so the result is
            // directly comparable with other world X values.
            var world = text.transform.TransformPoint(point);
            if (float.IsNaN(world.x) || float.IsInfinity(world.x))
            {
                return false;
            }
            worldX = world.x;
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool IsUsable(TextMeshPro text) => TimerSlotRow.IsUsable(text);

    internal static bool TryMeasureEdges(TextMeshPro text, out float worldLeft, out float worldRight)
    {
        worldLeft = 0f;
        worldRight = 0f;
        if (!TimerSlotRow.IsAlive(text))
        {
            return false;
        }
        var rect = RectOf(text);
        if (rect == null)
        {
            return false;
        }
        try
        {
            var local = text.textBounds;
            float leftLocal, rightLocal;
            if (local.size.x > MinGlyphWidth)
            {
                leftLocal = local.min.x;
                rightLocal = local.max.x;
            }
            else
            {
                var rectangle = rect.rect;
                if (!(rectangle.width > 0f))
                {
                    return false;
                }
                leftLocal = rectangle.xMin;
                rightLocal = rectangle.xMax;
            }
            // Both points use the bounds' centre Y even in the rect fallback. Only X is read
            // afterwards, so Y does not affect the result.
            var left = text.transform.TransformPoint(new Vector3(leftLocal, local.center.y, 0f));
            var right = text.transform.TransformPoint(new Vector3(rightLocal, local.center.y, 0f));
            if (float.IsNaN(left.x) || float.IsInfinity(left.x) || float.IsNaN(right.x) || float.IsInfinity(right.x))
            {
                return false;
            }
            // A mirrored or negatively scaled transform can map the local left edge to the larger
            // world X, so the pair is reordered.
            if (right.x < left.x)
            {
                (left.x, right.x) = (right.x, left.x);
            }
            // Rejects a span that collapses to zero width in world space, for example under a zero
            // X scale.
            if (right.x <= left.x)
            {
                return false;
            }
            worldLeft = left.x;
            worldRight = right.x;
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static RectTransform RectOf(TextMeshPro text)
    {
        if (!TimerSlotRow.IsAlive(text))
        {
            return null;
        }
        try
        {
            // Il2CppInterop's TryCast gives null when the transform is not a RectTransform, and
            // any exception also ends in null.
            return text.transform.TryCast<RectTransform>();
        }
        catch
        {
            return null;
        }
    }
}
