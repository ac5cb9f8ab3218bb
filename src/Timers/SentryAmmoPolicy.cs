using System;
using System.Globalization;

namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Pure construction and formatting for the sentry ammo row. Shown only from observed game state: carried
/// inventory supplies the clip/cap ratio, and a deployed sentry may add its rounded 0..100 percent. Invalid or
/// absent observations produce a hidden row.
/// </summary>
public static class SentryAmmoPolicy
{
	/// <summary>
	/// Smallest cap accepted when converting deployed ammo to a percent; caps at or below it are treated as unknown.
	/// </summary>
	public const float Tolerance = 0.0001f;

	/// <summary>
	/// Builds the carried sentry row from the inventory clip/cap values: <c>current/cap</c>.
	/// </summary>
	public static SentryAmmoView BuildCarried(
		bool currentKnown,
		int current,
		bool capKnown,
		int cap)
	{
		// Carried sentries show no percent, so an invalid ratio hides the row.
		if (!TryRatio(currentKnown, current, capKnown, cap, out string ratio))
		{
			return SentryAmmoView.Hidden;
		}

		return SentryAmmoView.Carried(ratio);
	}

	/// <summary>
	/// Builds the deployed sentry row from ratio and percent, each independent of the other. Hidden only when
	/// neither is available.
	/// </summary>
	public static SentryAmmoView BuildDeployed(
		bool currentKnown,
		int current,
		bool capKnown,
		int cap,
		bool ammoKnown,
		float ammo,
		float instanceCap,
		float costOfBullet = 0f)
	{
		bool ratioOk = TryRatio(currentKnown, current, capKnown, cap, out string ratio);
		bool pctOk = TryPercentFromInstance(ammoKnown, ammo, instanceCap, out int percent);
		// The instance count needs the cost per bullet; without it the count stays unknown.
		bool countOk = TryInstanceRounds(ammoKnown, ammo, instanceCap, costOfBullet, out int rounds, out int capRounds);

		if (!ratioOk && !pctOk)
		{
			return SentryAmmoView.Hidden;
		}

		// Percent is formatted with the invariant culture and a trailing "%", e.g. 42 becomes
		// "42%".
		return SentryAmmoView.Deployed(
			ratioOk ? ratio : null,
			pctOk ? percent.ToString(CultureInfo.InvariantCulture) + "%" : null,
			countOk ? rounds.ToString(CultureInfo.InvariantCulture) + "/" + capRounds.ToString(CultureInfo.InvariantCulture) : null);
	}

	/// <summary>
	/// Converts the placed sentry's ammo and cap into whole rounds by its cost per bullet, e.g. ammo 30 and cap 120
	/// at cost 1.5 give 20 of 80. Unknown or invalid ammo, a cap not above <see cref="Tolerance"/>, a cost
	/// that is not positive and finite, or a count past the int range give false.
	/// </summary>
	public static bool TryInstanceRounds(
		bool ammoKnown,
		float ammo,
		float cap,
		float costOfBullet,
		out int rounds,
		out int capRounds)
	{
		rounds = 0;
		capRounds = 0;
		if (!ammoKnown || float.IsNaN(ammo) || float.IsInfinity(ammo) || ammo < 0f)
		{
			return false;
		}

		if (float.IsNaN(cap) || float.IsInfinity(cap) || cap <= Tolerance
			|| float.IsNaN(costOfBullet) || float.IsInfinity(costOfBullet) || costOfBullet <= 0f)
		{
			return false;
		}

		// A partly paid bullet cannot be fired, so both counts round down.
		double current = Math.Floor(ammo / (double)costOfBullet + Tolerance);
		double full = Math.Floor(cap / (double)costOfBullet + Tolerance);
		if (current > int.MaxValue || full > int.MaxValue)
		{
			return false;
		}

		rounds = (int)current;
		capRounds = (int)full;
		return true;
	}

	/// <summary>
	/// Formats the visible <c>current/cap</c> row. Unknown values, negative current and non-positive caps stay hidden.
	/// </summary>
	public static bool TryRatio(
		bool currentKnown,
		int current,
		bool capKnown,
		int cap,
		out string ratio)
	{
		ratio = null;
		if (!currentKnown || !capKnown)
		{
			return false;
		}

		// Zero current is allowed and shows as "0/cap"; a zero cap is rejected so the ratio never
		// reads as x/0.
		if (current < 0 || cap <= 0)
		{
			return false;
		}

		ratio = current.ToString(CultureInfo.InvariantCulture)
			+ "/"
			+ cap.ToString(CultureInfo.InvariantCulture);
		return true;
	}

	/// <summary>
	/// Converts deployed ammo to a percent of its cap, rounded half-away-from-zero and clamped to 0..100.
	/// Non-finite or negative ammo, non-finite caps and caps not above <see cref="Tolerance"/> are hidden.
	/// </summary>
	public static bool TryPercentFromInstance(
		bool ammoKnown,
		float ammo,
		float cap,
		out int percent)
	{
		percent = 0;
		if (!ammoKnown)
		{
			return false;
		}

		if (float.IsNaN(ammo) || float.IsInfinity(ammo) || ammo < 0f)
		{
			return false;
		}

		if (float.IsNaN(cap) || float.IsInfinity(cap) || cap <= Tolerance)
		{
			return false;
		}

		// Computed in double to limit rounding error; example ammo 37.5 over cap 75 gives 50.
		double raw = ammo * 100.0 / cap;

		if (double.IsNaN(raw) || double.IsInfinity(raw))
		{
			return false;
		}

		percent = ClampToPercent(raw);
		return true;
	}

	/// <summary>Rounds half-away-from-zero, then clamps the result to [0,100].</summary>
	private static int ClampToPercent(double value)
	{
		// Midpoint values round up, e.g. 49.5 becomes 50 rather than banker's 50 and 48.5 becomes
		// 49 rather than 48; ammo above cap is clamped to 100.
		double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
		if (rounded < 0.0)
		{
			return 0;
		}

		if (rounded > 100.0)
		{
			return 100;
		}

		return (int)rounded;
	}
}
