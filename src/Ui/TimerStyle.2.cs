using SelroTra.EquipmentTimers.Timers;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>
/// Pure mapping from a tracker row's tone to the colour written onto the text. <see cref="Neutral"/> preserves the
/// slot's native colour at the configured alpha; ready and reload states override it with an opaque colour.
/// </summary>
internal readonly struct TimerStyle
{
	/// <summary>
	/// Layout values are stored unvalidated; callers are expected to pass finite, non-negative
	/// sizes with minGap not above maxGap.
	/// </summary>
	public TimerStyle(
		float gapRatio,
		float minGap,
		float maxGap,
		float widthRatio,
		float minWidth,
		Color readyColor,
		float alpha)
	{
		GapRatio = gapRatio;
		MinGap = minGap;
		MaxGap = maxGap;
		WidthRatio = widthRatio;
		MinWidth = minWidth;
		ReadyColor = readyColor;
		Alpha = alpha;
	}

	/// <summary>Amber used by the reload-available tone.</summary>
	public static Color ReloadColor => new(0.95f, 0.79f, 0.3f, 1f);

	/// <summary>Red used by the empty-clip and warning tones.</summary>
	public static Color DangerColor => new(0.95f, 0.32f, 0.3f, 1f);

	public float GapRatio { get; }

	public float MinGap { get; }

	public float MaxGap { get; }

	public float WidthRatio { get; }

	public float MinWidth { get; }

	public Color ReadyColor { get; }

	public float Alpha { get; }

	public static TimerStyle Default
	{
		get
		{
			// Only the RGB of the configured ready colour is kept; alpha is forced to 1 so a ready
			// row is always opaque.
			TimerColor ready = TimerColor.DefaultReady;
			return new(
				gapRatio: 0.22f,
				minGap: 2f,
				maxGap: 40f,
				widthRatio: 4f,
				minWidth: 24f,
				readyColor: new Color(ready.R, ready.G, ready.B, 1f),
				alpha: 0.92f);
		}
	}

	/// <summary>
	/// Keeps the slot's own hue but replaces its alpha, so neutral rows fade to Alpha (0.92 by
	/// default).
	/// </summary>
	public Color Neutral(Color native) => new Color(native.r, native.g, native.b, Alpha);

	public Color Ready() => new Color(ReadyColor.r, ReadyColor.g, ReadyColor.b, 1f);

	/// <summary>
	/// Completion, reload and danger tones ignore the native colour entirely; any other tone falls
	/// through to Neutral.
	/// </summary>
	public Color Tone(TimerRowTone tone, Color native) => tone switch
	{
		TimerRowTone.Completion => Ready(),
		TimerRowTone.ReloadAvailable => ReloadColor,
		TimerRowTone.ReloadEmpty or TimerRowTone.Warning => DangerColor,
		_ => Neutral(native),
	};
}
