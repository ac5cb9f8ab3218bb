namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Builds the displayed row for each kind of equipment from the tracker's view and the current item state.
/// A visible tracker row wins; otherwise the row shows current availability rather than a completion.
/// </summary>
public static class TimerDisplayPolicy
{
	public static TimerRowView ForWeapon(
		TimerRowView trackerView,
		bool reloading,
		bool clipKnown,
		int clip,
		int maxClip,
		bool cancelled,
		bool overrunHidden,
		bool sessionSuppressed,
		string readyText)
	{
		// A cancelled sample shows the pending placeholder.
		if (cancelled)
		{
			return Pending();
		}

		// Once not cancelled, a visible tracker row (countdown or held READY) takes priority over
		// the clip state.
		if (trackerView.Visible)
		{
			return trackerView;
		}

		// While reloading or suppressed without a tracker row, show the pending placeholder; otherwise show the
		// clip's current state: full = ready, 0 = empty, else reload available.
		if (reloading || overrunHidden || sessionSuppressed)
		{
			// With showIdleReady false and a hidden tracker view, this always yields the pending
			// placeholder, since one of the flags is set.
			return TimerRowView.ForAlwaysVisible(
				trackerView,
				reloading,
				overrunHidden,
				readyText,
				showIdleReady: false,
				sessionSuppressed: sessionSuppressed);
		}

		// An unknown clip or a non-positive max clip cannot be compared, so the placeholder is
		// shown instead of RELOAD.
		if (!clipKnown || maxClip <= 0)
		{
			return Pending();
		}

		if (clip >= maxClip)
		{
			return TimerRowView.Toned(TimerRowView.IdleTextOr(readyText), TimerRowTone.Completion);
		}

		// An empty clip gets the danger tone; a partly filled clip gets the amber reload tone.
		return TimerRowView.Toned(TimerRowView.ReloadText, clip <= 0 ? TimerRowTone.ReloadEmpty : TimerRowTone.ReloadAvailable);
	}

	public static TimerRowView ForScanner(
		TimerRowView trackerView,
		bool recharging,
		bool cancelled,
		bool overrunHidden,
		bool sessionSuppressed,
		string readyText)
	{
		// Cancellation outranks a visible tracker row.
		if (cancelled)
		{
			return Pending();
		}

		if (trackerView.Visible)
		{
			return trackerView;
		}

		if (recharging || overrunHidden || sessionSuppressed)
		{
			return TimerRowView.ForAlwaysVisible(
				trackerView,
				recharging,
				overrunHidden,
				readyText,
				showIdleReady: false,
				sessionSuppressed: sessionSuppressed);
		}

		// An idle scanner shows the ready label with completion tone, not neutral.
		return TimerRowView.Toned(TimerRowView.IdleTextOr(readyText), TimerRowTone.Completion);
	}

	public static TimerRowView ForMelee(
		TimerRowView trackerView,
		bool inChargeState,
		bool done,
		bool releaseWarning,
		bool cancelled,
		string readyText)
	{
		if (!inChargeState || cancelled)
		{
			return TimerRowView.Hidden;
		}

		// A running countdown beats the release warning, but a held READY row does not.
		if (trackerView.Visible && !trackerView.Ready)
		{
			return trackerView;
		}

		if (releaseWarning)
		{
			return TimerRowView.Toned(TimerRowView.WarningText, TimerRowTone.Warning);
		}

		if (trackerView.Visible)
		{
			return trackerView;
		}

		return done ? TimerRowView.Toned(TimerRowView.IdleTextOr(readyText), TimerRowTone.Completion) : Pending();
	}

	public static TimerRowView ForSentryAmmo(SentryAmmoView ammo)
	{
		// Sentry rows show only the ratio; a percent-only deployed view is hidden here.
		if (!ammo.Visible || !ammo.RatioKnown || string.IsNullOrEmpty(ammo.RatioText))
		{
			return TimerRowView.Hidden;
		}

		return TimerRowView.Toned(ammo.RatioText, TimerRowTone.Neutral);
	}

	/// <summary>
	/// Readout row for a charging glue gun: "<c>shots</c>x <c>elapsed</c>", with "--" for unknown parts.
	/// Not charging yields <see cref="TimerRowView.Hidden"/>.
	/// </summary>
	public static TimerRowView ForGlueGun(
		TimerPolicy policy,
		bool charging,
		bool shotsKnown,
		int shots,
		bool elapsedKnown,
		float elapsedSeconds)
	{
		if (!charging)
		{
			return TimerRowView.Hidden;
		}

		// A null policy falls back to defaults so formatting never dereferences null.
		string text = (policy ?? TimerPolicy.Default()).FormatGlueGunCharge(
			shotsKnown,
			shots,
			elapsedKnown,
			elapsedSeconds);
		return TimerRowView.Toned(text, TimerRowTone.Neutral);
	}

	private static TimerRowView Pending() => TimerRowView.Toned(TimerRowView.PendingText, TimerRowTone.Neutral);
}
