namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Pure completion rules for timers sampled from the game. Unity component access stays outside this
/// type; these methods only operate on already-read scalar values.
/// </summary>
public static class NativeRules
{
	private const float MinimumWindow = 0.05f;

	/// <summary>
	/// The game's own done flag wins; the elapsed check only applies to windows longer than 0.05s.
	/// </summary>
	public static bool IsChargeComplete(bool nativeDone, float elapsed, float maxDamageTime)
	{
		if (nativeDone)
		{
			return true;
		}

		// Windows this short or non-positive are never reported complete from elapsed time, so a
		// missing max time cannot read as instantly done.
		if (maxDamageTime <= MinimumWindow)
		{
			return false;
		}

		if (elapsed <= 0f)
		{
			return false;
		}

		// The 0.0001 slack lets float drift finish the charge, e.g. elapsed 0.99995 against max
		// 1.0 counts as complete.
		return elapsed >= maxDamageTime - 0.0001f;
	}

	/// <summary>
	/// A full clip always completes. Otherwise the clip must have grown and the reserve must have
	/// gone from positive to empty, which counts a reload that used up the last reserve ammo as
	/// complete.
	/// </summary>
	public static bool IsReloadComplete(
		bool clipFull,
		bool clipGrew,
		bool reserveKnownAtStart,
		int reserveAtStart,
		bool reserveKnownNow,
		int reserveNow)
	{
		if (clipFull)
		{
			return true;
		}

		if (!clipGrew)
		{
			return false;
		}

		if (!reserveKnownAtStart || !reserveKnownNow)
		{
			return false;
		}

		if (reserveAtStart <= 0)
		{
			return false;
		}

		return reserveNow <= 0;
	}

	/// <summary>
	/// Recharge cycle complete once <paramref name="rechargingNow"/> is false (the caller only asks at the end of an
	/// active session).
	/// </summary>
	public static bool IsScannerComplete(bool rechargingNow) => !rechargingNow;

	/// <summary>
	/// Charge input needs the button held, no firing or recharge in progress, and a finite positive
	/// pressure.
	/// </summary>
	public static bool IsChargeInput(bool fireButtonDown, bool reCharging, bool firing, float pressure)
	{
		if (firing || reCharging || !fireButtonDown)
		{
			return false;
		}

		if (float.IsNaN(pressure) || float.IsInfinity(pressure))
		{
			return false;
		}

		return pressure > 0f;
	}

	/// <summary>
	/// Maps pressure onto the range between the fire threshold and full, clamped to 0..1. Returns false for
	/// non-finite inputs or when no range is left above the threshold.
	/// </summary>
	public static bool TryNormalizedChargePressure(float pressure, float progressToFire, out float normalized)
	{
		normalized = 0f;
		if (float.IsNaN(pressure) || float.IsInfinity(pressure))
		{
			return false;
		}

		if (float.IsNaN(progressToFire) || float.IsInfinity(progressToFire))
		{
			return false;
		}

		// A negative threshold is treated as zero; a threshold at or above 1 leaves no range and
		// is rejected.
		float threshold = progressToFire < 0f ? 0f : progressToFire;
		float range = 1f - threshold;
		if (range <= 0.0001f)
		{
			return false;
		}

		// Example: threshold 0.2, pressure 0.6 gives (0.6 - 0.2) / 0.8 = 0.5.
		float value = (pressure - threshold) / range;

		if (float.IsNaN(value) || float.IsInfinity(value))
		{
			return false;
		}

		normalized = value < 0f ? 0f : (value > 1f ? 1f : value);
		return true;
	}

	/// <summary>
	/// Returns true once pressure is strictly beyond the fire threshold; false for non-finite inputs.
	/// </summary>
	public static bool IsFireThresholdPassed(float pressure, float progressToFire)
	{
		if (float.IsNaN(pressure) || float.IsInfinity(pressure))
		{
			return false;
		}

		if (float.IsNaN(progressToFire) || float.IsInfinity(progressToFire))
		{
			return false;
		}

		return pressure > progressToFire;
	}

	/// <summary>
	/// Converts pressure (clamped to 0..1) into elapsed charge time. Rejects non-finite inputs and a non-positive
	/// time to maximum pressure.
	/// </summary>
	public static bool TryElapsedCharge(float pressure, float timeToMaxPressure, out float elapsed)
	{
		elapsed = 0f;
		if (float.IsNaN(pressure) || float.IsInfinity(pressure))
		{
			return false;
		}

		if (float.IsNaN(timeToMaxPressure) || float.IsInfinity(timeToMaxPressure))
		{
			return false;
		}

		if (timeToMaxPressure <= 0f)
		{
			return false;
		}

		// Pressure is clamped before scaling, so elapsed never exceeds timeToMaxPressure; pressure
		// 0.5 with 2s gives 1s.
		float clampedPressure = pressure < 0f ? 0f : (pressure > 1f ? 1f : pressure);

		float value = clampedPressure * timeToMaxPressure;
		if (float.IsNaN(value) || float.IsInfinity(value))
		{
			return false;
		}

		elapsed = value;
		return true;
	}

	/// <summary>
	/// Whether a timer completion plays the ready cue: only when enabled and a sound event id is known.
	/// </summary>
	public static bool ShouldPostReadyCue(bool enabled, uint eventId) =>
		enabled && eventId != 0U;
}
