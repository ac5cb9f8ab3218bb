using System;
using System.Globalization;

namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Player-configurable timing and formatting: hold lifetimes, ready label and countdown precision. Safe to
/// construct with invalid settings via <see cref="Sanitized"/>, which clamps every value.
/// </summary>
public sealed class TimerPolicy
{
	public const float DefaultReadyHoldSeconds = 0.6f;

	public const float DefaultOverrunGraceSeconds = 2.5f;

	/// <summary>Lower clamp on a timing window (avoids divide-by-zero and instant READY).</summary>
	public const float MinimumWindowSeconds = 0.05f;

	public TimerPolicy()
	{
		ReadyHoldSeconds = DefaultReadyHoldSeconds;
		OverrunGraceSeconds = DefaultOverrunGraceSeconds;
		UnitSuffix = true;
		ReadyText = "READY";
		DecimalDigits = 1;
	}

	/// <summary>How long the READY text stays visible after completion before the row hides again.</summary>
	public float ReadyHoldSeconds { get; set; }

	/// <summary>How long a countdown may keep displaying zero after its window elapses before it is hidden.</summary>
	public float OverrunGraceSeconds { get; set; }

	/// <summary>Whether formatted times carry the <c>s</c> unit.</summary>
	public bool UnitSuffix { get; set; }

	/// <summary>The label shown on completion.</summary>
	public string ReadyText { get; set; }

	/// <summary>Countdown decimals: 0, 1, or 2.</summary>
	public int DecimalDigits { get; set; }

	/// <summary>A fresh policy equal to the shipped defaults.</summary>
	public static TimerPolicy Default() => new();

	/// <summary>A fully-clamped policy built from the given raw values.</summary>
	public static TimerPolicy Sanitized(
		float readyHoldSeconds,
		float overrunGraceSeconds,
		bool unitSuffix,
		string readyText,
		int decimalDigits)
	{
		// NaN hold or grace values become the minimum through Clamp.
		return new TimerPolicy
		{
			ReadyHoldSeconds = Clamp(readyHoldSeconds, 0.2f, 3.0f),
			OverrunGraceSeconds = Clamp(overrunGraceSeconds, 0.5f, 10.0f),
			UnitSuffix = unitSuffix,
			ReadyText = string.IsNullOrWhiteSpace(readyText) ? "READY" : readyText.Trim(),
			DecimalDigits = Math.Clamp(decimalDigits, 0, 2),
		};
	}

	/// <summary>Ceiling-rounded countdown without the approximate marker, e.g. <c>1.8s</c>.</summary>
	public string FormatCountdown(float remaining) => FormatCountdown(remaining, false);

	public string FormatCountdown(float remaining, bool approximate)
	{
		var label = approximate ? "~" : string.Empty;
		// Negative and NaN remaining both become 0, since the comparison is false for NaN.
		double snapped = remaining > 0f ? remaining : 0f;

		double factor = Math.Pow(10, DecimalDigits);
		// Rounds up so the display never shows less time than remains; with one digit 1.72 becomes
		// 1.8. The 0.0001 stops an exact 1.8 drifting to 1.9.
		snapped = Math.Ceiling((snapped * factor) - 0.0001) / factor;

		if (!(snapped > 0d))
		{
			snapped = 0d;
		}

		if (DecimalDigits <= 0)
		{
			// With zero digits the value is already a whole number after ceiling, so the cast
			// loses nothing.
			return label + ((long)snapped).ToString(CultureInfo.InvariantCulture) + (UnitSuffix ? "s" : string.Empty);
		}

		var format = "0." + new string('0', DecimalDigits);
		return label + snapped.ToString(format, CultureInfo.InvariantCulture) + (UnitSuffix ? "s" : string.Empty);
	}

	/// <summary>
	/// Floor-rounded elapsed time - deliberately never ceiling-rounded, so 0.95s elapsed does not read as 1.0s.
	/// </summary>
	public string FormatElapsed(float elapsedSeconds)
	{
		double snapped = elapsedSeconds > 0f ? elapsedSeconds : 0f;
		double factor = Math.Pow(10, DecimalDigits);
		// The +0.0001 guards float error, so 1.2 stored as 1.19999 still reads 1.2.
		snapped = Math.Floor((snapped * factor) + 0.0001) / factor;

		if (!(snapped > 0d))
		{
			snapped = 0d;
		}

		if (DecimalDigits <= 0)
		{
			return ((long)snapped).ToString(CultureInfo.InvariantCulture) + (UnitSuffix ? "s" : string.Empty);
		}

		var format = "0." + new string('0', DecimalDigits);
		return snapped.ToString(format, CultureInfo.InvariantCulture) + (UnitSuffix ? "s" : string.Empty);
	}

	/// <summary>
	/// Row text for a charging glue gun: shot count, separator, then seconds since charge start.
	/// </summary>
	public string FormatGlueGunCharge(bool shotsKnown, int shots, bool elapsedKnown, float elapsedSeconds)
	{
		var shotText = shotsKnown && shots >= 0 ? shots.ToString(CultureInfo.InvariantCulture) : "--";

		if (!elapsedKnown)
		{
			// Unknown elapsed with known shots gives e.g. "12x --"; with neither known the whole
			// row is "--".
			return shotsKnown ? shotText + UnitSeparator + "--" : "--";
		}

		return shotText + UnitSeparator + FormatElapsed(elapsedSeconds);
	}

	/// <summary>Separator between shot count and elapsed time: "100x 1.1s".</summary>
	public string UnitSeparator => "x ";

	public static float Clamp(float value, float min, float max)
	{
		// NaN fails every comparison, so it is mapped to min explicitly.
		if (float.IsNaN(value))
		{
			return min;
		}

		if (value < min)
		{
			return min;
		}

		return value > max ? max : value;
	}

	/// <summary>
	/// NaN or anything up to 0.05s yields the 0.05s minimum window.
	/// </summary>
	public static float Window(float reloadSeconds) =>
		!(reloadSeconds > MinimumWindowSeconds) ? MinimumWindowSeconds : reloadSeconds;
}
