namespace SelroTra.EquipmentTimers.Timers;

public static partial class TimerDisplayPolicy
{
	/// <summary>
	/// The sentry row shows the <c>current/cap</c> ratio; a view without one hides the row.
	/// </summary>
	public static TimerRowView ForSentryAmmo(SentryAmmoView ammo)
	{
		// Sentry rows show only the ratio; a percent-only deployed view is hidden here.
		if (!ammo.Visible || !ammo.RatioKnown || string.IsNullOrEmpty(ammo.RatioText))
		{
			return TimerRowView.Hidden;
		}

		return TimerRowView.Toned(ammo.RatioText, TimerRowTone.Neutral);
	}
}
