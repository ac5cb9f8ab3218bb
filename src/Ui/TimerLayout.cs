/*
 * The layout arithmetic behind the timer labels: label width and gap from the native font size,
 * the shared column left of every native name, and the conversions between world x, parent-local
 * x and anchored positions. Unusable inputs give a clamp floor or a false result, never NaN.
 */
using System;

namespace SelroTra.EquipmentTimers.Ui;

internal static class TimerLayout
{
    /// <summary>Anchors and sizes closer than this count as equal and are not rewritten.</summary>
    private const float AnchorTolerance = 0.0005f;

    public static bool SameAnchor(float current, float wanted)
    {
        return Math.Abs(current - wanted) <= AnchorTolerance;
    }

    /// <summary>
    /// fontSize times widthRatio, never below minWidth: font 14 at ratio 4 gives 56, and with a
    /// minimum of 24 a font of 5 gives 24.
    /// </summary>
    public static float LabelWidth(float fontSize, float widthRatio, float minWidth)
    {
        float width = fontSize * widthRatio;
        return Finite(width) && width > minWidth ? width : minWidth;
    }

    /// <summary>
    /// fontSize times gapRatio, clamped to minGap..maxGap: font 20 at 0.22 gives 4.4; an unusable
    /// font size gives minGap.
    /// </summary>
    public static float Gap(float fontSize, float gapRatio, float minGap, float maxGap)
    {
        float gap = fontSize * gapRatio;
        if (!Finite(gap))
        {
            return minGap;
        }

        return Math.Max(minGap, Math.Min(maxGap, gap));
    }

    /// <summary>
    /// The shared column's left edge in world x: every label, with its gap, ends left of the
    /// leftmost native name, so the edge is that name's x less the widest label-plus-gap. Votes
    /// with a non-finite part are skipped; false when none is left.
    /// </summary>
    public static bool TryColumnLeftEdge(float[] edges, float[] widths, float[] gaps, int count, out float left)
    {
        left = float.NaN;
        float minEdge = float.PositiveInfinity;
        float maxSpan = float.NegativeInfinity;
        int used = 0;
        for (int i = 0; i < count && i < edges.Length && i < widths.Length && i < gaps.Length; i++)
        {
            if (!Finite(edges[i]) || !Finite(widths[i]) || !Finite(gaps[i]))
            {
                continue;
            }

            minEdge = Math.Min(minEdge, edges[i]);
            maxSpan = Math.Max(maxSpan, widths[i] + gaps[i]);
            used++;
        }

        if (used == 0)
        {
            return false;
        }

        left = minEdge - maxSpan;
        return Finite(left);
    }

    /// <summary>
    /// The point on the parent that a stretched rect's pivot refers to: min + (max - min) * pivot.
    /// </summary>
    public static float PointAnchorX(float min, float max, float pivot) => min + (max - min) * pivot;

    public static float PointAnchorY(float min, float max, float pivot) => min + (max - min) * pivot;

    /// <summary>The x of an anchor point inside the parent rect, in the parent's local space.</summary>
    public static float AnchorReferenceLocalX(float parentXMin, float parentWidth, float anchorX)
    {
        return parentXMin + parentWidth * anchorX;
    }

    /// <summary>
    /// Anchored y of a middle-pivoted label centred on a native rect whose pivot sits at y: a
    /// native at y 10, height 20 and pivot 0 gives 20.
    /// </summary>
    public static float LabelAnchoredY(float nativeAnchoredY, float nativeHeight, float nativePivotY)
    {
        return nativeAnchoredY + (0.5f - nativePivotY) * nativeHeight;
    }

    /// <summary>
    /// Converts a world x into the anchored x of a left-pivoted label whose point anchor sits at
    /// anchorX of the parent rect. False for a zero or unusable parent scale.
    /// </summary>
    public static bool TryPlaceLeftEdge(
        float columnWorldX,
        float parentWorldX,
        float parentLossyScaleX,
        float parentXMin,
        float parentWidth,
        float anchorX,
        out float anchoredX)
    {
        anchoredX = 0f;
        if (!Finite(parentLossyScaleX) || Math.Abs(parentLossyScaleX) < 1e-6f)
        {
            return false;
        }

        float local = (columnWorldX - parentWorldX) / parentLossyScaleX;
        float result = local - AnchorReferenceLocalX(parentXMin, parentWidth, anchorX);
        if (!Finite(result))
        {
            return false;
        }

        anchoredX = result;
        return true;
    }

    /// <summary>The native glyph's left edge from its anchored x and measured offset, less the gap.</summary>
    public static float LabelAnchoredXFromGlyph(float nativeAnchoredX, float glyphDelta, float gap)
    {
        return nativeAnchoredX + glyphDelta - gap;
    }

    /// <summary>The native rect's left edge from its anchored x, width and pivot, less the gap.</summary>
    public static float LabelAnchoredX(float nativeAnchoredX, float nativeWidth, float nativePivotX, float gap)
    {
        return nativeAnchoredX - nativePivotX * nativeWidth - gap;
    }

    /// <summary>
    /// How much the label's font must grow for its glyphs to be as tall as the native ones; 1 when
    /// either height is unusable.
    /// </summary>
    public static float FontScaleToMatchGlyphHeight(float nativeGlyphHeight, float labelGlyphHeight)
    {
        if (!Finite(nativeGlyphHeight) || !Finite(labelGlyphHeight) || nativeGlyphHeight <= 0f || labelGlyphHeight <= 0f)
        {
            return 1f;
        }

        return nativeGlyphHeight / labelGlyphHeight;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
