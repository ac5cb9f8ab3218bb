using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>
/// Locates a HUD text's drawn left edge so the timer can be placed next to it. Every call checks that the
/// text is still alive and rejects non-finite results.
/// </summary>
internal static class TmpColumnProbe
{
	/// <summary>
	/// Rendered-glyph extent below which the left edge is taken from the rect instead of the text bounds.
	/// </summary>
	private const float MinGlyphWidth = 0.0001f;

	/// <summary>
	/// True when the text's left edge can be located — from the rendered-glyph bounds for normal text, from the
	/// rect for text without glyph extent — and is a finite coordinate. False (never throws) otherwise.
	/// </summary>
	internal static bool TryMeasureLeftEdge(TextMeshPro text, RectTransform rect, out float worldX)
	{
		worldX = 0f;

		// IsAlive is checked before any member access, because touching a destroyed Unity object
		// through interop can throw.
		if (rect == null || !TimerSlotRow.IsAlive(text))
		{
			return false;
		}

		try
		{
			// Use the rendered-glyph bounds when they have a positive width; otherwise fall back to the rect's
			// left edge at its vertical centre.
			Vector3 local;
			Bounds bounds = text.textBounds;
			// Empty or whitespace text has zero-width glyph bounds, so its left edge would
			// collapse onto the centre; the rect is used instead.
			if (bounds.size.x > MinGlyphWidth)
			{
				local = new Vector3(bounds.min.x, bounds.center.y, 0f);
			}
			else
			{
				Rect local01 = rect.rect;
				// Written as a negated comparison so a NaN width is also rejected.
				if (!(local01.width > 0f))
				{
					return false;
				}

				local = new Vector3(local01.xMin, local01.center.y, 0f);
			}

			// Bounds and rect are both in the text's local space, so one transform converts either
			// to world X.
			Vector3 world = text.transform.TransformPoint(local);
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

	internal static RectTransform RectOf(TextMeshPro text)
	{
		if (!TimerSlotRow.IsAlive(text))
		{
			return null;
		}

		try
		{
			// Returns null rather than throwing when the transform is not a RectTransform.
			return text.transform.TryCast<RectTransform>();
		}
		catch
		{
			return null;
		}
	}
}
