namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Display decision for one row: hidden, or visible text with a tone. A settings-free snapshot so the display
/// logic can be tested without Unity.
/// </summary>
public readonly struct TimerRowView
{
	/// <summary>Placeholder used while no value is available yet.</summary>
	public const string PendingText = "--";

	/// <summary>Default completion label.</summary>
	public const string IdleText = "READY";

	/// <summary>Label shown when the clip is not full.</summary>
	public const string ReloadText = "RELOAD";

	/// <summary>Melee release warning.</summary>
	public const string WarningText = "!";

	/// <summary>
	/// Only the factory members construct views, so a visible view always has text.
	/// </summary>
	private TimerRowView(bool visible, string text, TimerRowTone tone)
	{
		Visible = visible;
		Text = text;
		Tone = tone;
	}

	public bool Visible { get; }

	public string Text { get; }

	public TimerRowTone Tone { get; }

	/// <summary>True for completion-toned rows.</summary>
	public bool Ready => Tone == TimerRowTone.Completion;

	/// <summary>No row to show this frame.</summary>
	public static TimerRowView Hidden => default;

	/// <summary>A live countdown readout with the neutral tone.</summary>
	public static TimerRowView Countdown(string text) => new(true, text, TimerRowTone.Neutral);

	/// <summary>
	/// Completion tone makes Ready true for this row.
	/// </summary>
	public static TimerRowView Completed(string text) => new(true, text, TimerRowTone.Completion);

	/// <summary>Generic status readout with the given tone.</summary>
	public static TimerRowView Toned(string text, TimerRowTone tone) => new(true, text, tone);

	/// <summary>
	/// Keeps a row visible without a tracker row: the given view if visible, the pending placeholder while any
	/// activity or suppression is present, otherwise the idle ready label (or hidden when it is not wanted).
	/// </summary>
	public static TimerRowView ForAlwaysVisible(
		TimerRowView view,
		bool sampleActive,
		bool overrunHidden,
		string readyText,
		bool sampleCancelled = false,
		bool sessionSuppressed = false,
		bool showIdleReady = true)
	{
		if (view.Visible)
		{
			return view;
		}

		// Any activity or suppression shows the placeholder before the idle ready label.
		if (sampleActive || sampleCancelled || overrunHidden || sessionSuppressed)
		{
			return new TimerRowView(true, PendingText, TimerRowTone.Neutral);
		}

		if (!showIdleReady)
		{
			return Hidden;
		}

		// The idle label here uses the neutral tone, unlike the completion-toned labels built in
		// TimerDisplayPolicy.
		return new TimerRowView(true, IdleTextOr(readyText), TimerRowTone.Neutral);
	}

	public static string IdleTextOr(string readyText) =>
		!string.IsNullOrWhiteSpace(readyText) ? readyText : IdleText;
}
