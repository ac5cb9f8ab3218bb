using System;

namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Pure session tracker: observes per-frame samples and decides the row's display. A session that ends with a
/// completion is shown as ready for the policy's hold window; sessions whose start was not observed (the first
/// sample was already active) do not announce completion.
/// </summary>
public sealed class TimerTracker
{
	private readonly TimerKind _kind;
	private TimerPolicy _policy;
	private int _completions;
	private int _suppressedCompletions;
	private bool _hasSample;
	private bool _inSession;
	private bool _watchedStart;
	private bool _lastActive;
	private bool _meleeDoneFired;
	private int _lastClip;
	private bool _clipProgressed;
	private bool _reserveKnownAtStart;
	private int _reserveAtStart;
	private float _lastNow;
	private float _overrunSeconds;
	private bool _overrunHidden;
	private bool _ready;
	private float _readyUntil;

	public TimerTracker(TimerKind kind, TimerPolicy policy)
	{
		_kind = kind;
		// A null policy is replaced by defaults; the setter below likewise ignores null.
		_policy = policy ?? TimerPolicy.Default();
	}

	public TimerKind Kind => _kind;

	public TimerPolicy Policy
	{
		get => _policy;
		set
		{
			if (value is not null)
			{
				_policy = value;
			}
		}
	}

	/// <summary>Completions shown so far.</summary>
	public int Completions => _completions;

	/// <summary>Sessions that ended without a shown completion.</summary>
	public int SuppressedCompletions => _suppressedCompletions;

	public bool ReadyActive => _ready;

	/// <summary>
	/// True once the current countdown has been hidden because it stayed at zero longer than the overrun grace;
	/// cleared when the clip grows, a new session starts, or the session ends.
	/// </summary>
	public bool OverrunHidden => _overrunHidden;

	/// <summary>
	/// Counters are kept across resets; only per-session state is cleared.
	/// </summary>
	public void Reset()
	{
		_hasSample = false;
		_inSession = false;
		_watchedStart = false;
		_lastActive = false;
		_meleeDoneFired = false;
		_lastClip = 0;
		_clipProgressed = false;
		_reserveKnownAtStart = false;
		_reserveAtStart = 0;
		_lastNow = 0f;
		_overrunSeconds = 0f;
		_overrunHidden = false;
		_ready = false;
		_readyUntil = 0f;
	}

	/// <summary>Feeds one tick's sample and returns the row view to display (hidden when nothing to show).</summary>
	public TimerRowView Observe(in TimerSample sample)
	{
		var firstSample = !_hasSample;
		_hasSample = true;

		// A fresh activation outside a session ends the READY readout.
		var actionPressed = sample.Active && !_inSession && !_lastActive;

		var now = sample.Now;
		// Steps are clamped to 0..0.5s so a frame hitch or clock jump back cannot instantly
		// exhaust or reverse the overrun grace.
		var deltaSeconds = _lastNow > 0f ? TimerPolicy.Clamp(now - _lastNow, 0f, 0.5f) : 0f;
		// The first sample has no previous time to measure from, so it adds no overrun.
		if (firstSample)
		{
			deltaSeconds = 0f;
		}

		_lastNow = now;

		// Read before overwriting, because the session start below needs the previous frame's
		// activity.
		var wasActive = _lastActive;
		_lastActive = sample.Active;

		// A cancelled sample ends the current session without treating it as completion.
		if (sample.Cancelled)
		{
			if (_inSession)
			{
				_inSession = false;
				_suppressedCompletions++;
			}

			_ready = false;
			_overrunHidden = false;
			return TimerRowView.Hidden;
		}

		// READY is checked before any session logic, so the held label blocks the countdown until
		// pressed or expired.
		if (_ready)
		{
			// The READY readout stays until a new activation or until the hold window expires.
			if (actionPressed)
			{
				_ready = false;
			}
			else if (now < _readyUntil)
			{
				return TimerRowView.Completed(_policy.ReadyText);
			}
			else
			{
				_ready = false;
				return TimerRowView.Hidden;
			}
		}

		// A melee charge completes as soon as the game reports it done, even while still active.
		if (_kind == TimerKind.MeleeCharge && sample.Done && _inSession && !_meleeDoneFired)
		{
			_meleeDoneFired = true;
			_inSession = false;
			_overrunHidden = false;
			return Complete(now, _watchedStart);
		}

		// While active, the row shows the countdown, hidden once it has stayed at zero past the overrun grace.
		if (sample.Active)
		{
			if (!_inSession)
			{
				_inSession = true;
				// The start counts as watched only when the previous sample was observed inactive.
				_watchedStart = !firstSample && !wasActive;
				_lastClip = sample.Clip;
				_clipProgressed = false;
				_reserveKnownAtStart = sample.ReserveKnown;
				_reserveAtStart = sample.Reserve;
				_meleeDoneFired = false;
				_overrunSeconds = 0f;
				_overrunHidden = false;
			}
			else if (sample.Clip > _lastClip)
			{
				// The clip grew; a previously hidden overrun no longer applies.
				_lastClip = sample.Clip;
				_clipProgressed = true;
				_overrunSeconds = 0f;
				_overrunHidden = false;
			}

			if (_overrunHidden)
			{
				return TimerRowView.Hidden;
			}

			// Any positive remaining resets the grace, so only consecutive time at zero counts.
			if (sample.Remaining > 0f)
			{
				_overrunSeconds = 0f;
			}
			else
			{
				_overrunSeconds += deltaSeconds;
				// With the 2.5s default, a countdown stuck at zero is hidden after more than 2.5s
				// of clamped frame time.
				if (_overrunSeconds > _policy.OverrunGraceSeconds)
				{
					_overrunHidden = true;
					return TimerRowView.Hidden;
				}
			}

			return TimerRowView.Countdown(_policy.FormatCountdown(sample.Remaining, sample.Approximate));
		}

		if (_inSession)
		{
			// The session just ended: decide whether it completed.
			var complete = _kind switch
			{
				TimerKind.Reload => NativeRules.IsReloadComplete(
					sample.ClipFull,
					_clipProgressed,
					_reserveKnownAtStart,
					_reserveAtStart,
					sample.ReserveKnown,
					sample.Reserve),
				TimerKind.ScannerRecharge => NativeRules.IsScannerComplete(sample.Active),
				_ => false,
			};

			// Captured before session state is cleared so Complete sees this session's value.
			var watched = _watchedStart;
			_inSession = false;
			_overrunHidden = false;
			if (complete)
			{
				return Complete(now, watched);
			}

			_suppressedCompletions++;
			return TimerRowView.Hidden;
		}

		return TimerRowView.Hidden;
	}

	private TimerRowView Complete(float now, bool watched)
	{
		_ready = false;
		if (!watched)
		{
			_suppressedCompletions++;
			return TimerRowView.Hidden;
		}

		_completions++;
		_ready = true;
		// The hold is at least 0.05s, so a zero hold still shows READY for one short window.
		_readyUntil = now + Math.Max(TimerPolicy.MinimumWindowSeconds, _policy.ReadyHoldSeconds);
		return TimerRowView.Completed(_policy.ReadyText);
	}
}
