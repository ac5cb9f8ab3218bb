namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Tracks a timing window for the reload timer. Starts from the reload time when reloading begins, then switches to
/// the observed interval between clip increments when the clip count grows. Pure state machine; reloadTime is
/// supplied by the caller.
/// </summary>
public sealed class ReloadClock
{
	/// <summary>Upper bound for a plausible observed increment interval.</summary>
	private const float MaxObservedWindow = 5f;

	private bool _tracking;
	private float _start;
	private float _window;
	private float _lastIncrementAt;
	private int _lastClip;
	private bool _estimated;

	public void Reset()
	{
		_tracking = false;
		_start = 0f;
		_window = 0f;
		_lastIncrementAt = 0f;
		_lastClip = 0;
		_estimated = false;
	}

	public bool Tracking => _tracking;

	public bool Estimated => _estimated;

	public float Window => _window;

	/// <summary>
	/// One tick. Returns false when not reloading. True with the remaining time while reloading; clip growth
	/// restarts the window from the observed increment interval.
	/// </summary>
	public bool Tick(float now, bool reloading, float reloadTime, int clip, out float remaining)
	{
		// Leaving reload clears tracking, so the next reload restarts from reloadTime rather than
		// a stale observed interval.
		remaining = 0f;
		if (!reloading)
		{
			_tracking = false;
			_estimated = false;
			return false;
		}

		if (!_tracking)
		{
			_tracking = true;
			_start = now;
			_lastIncrementAt = now;
			_window = TimerPolicy.Window(reloadTime);
			_lastClip = clip;
			_estimated = false;
		}
		else if (clip > _lastClip)
		{
			// The interval is measured between successive clip increments; the first increment
			// measures from reload start.
			float bulletInterval = now - _lastIncrementAt;
			_lastIncrementAt = now;
			_start = now;
			_lastClip = clip;
			// Only intervals strictly between 0.05s and 5s are trusted; anything else falls back
			// to the reload time, e.g. a 0.4s gap becomes the window.
			if (bulletInterval > TimerPolicy.MinimumWindowSeconds && MaxObservedWindow > bulletInterval)
			{
				_window = bulletInterval;
				_estimated = true;
			}
			else
			{
				_window = TimerPolicy.Window(reloadTime);
				_estimated = false;
			}
		}

		// Remaining counts from the last increment, so each increment restarts the countdown.
		float left = _window - (now - _start);
		remaining = left > 0f ? left : 0f;
		return true;
	}
}
