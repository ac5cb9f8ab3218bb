/*
 * Estimates the time left in a reload that adds rounds one at a time. The clock starts with the
 * configured reload window on the first reloading tick. Each rise in clip count restarts it, using
 * the measured gap between rises as the new window when that gap is plausible. Calling Tick with
 * reloading false stops the clock, so the next reload starts fresh.
 */
namespace SelroTra.EquipmentTimers.Timers;

public sealed class ReloadClock
{
    /// <summary>
    /// Gaps between clip rises at or above this many seconds, or at or below 0.05, fall back to the
    /// configured window.
    /// </summary>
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
    /// Returns false with remaining 0 when not reloading. Otherwise it returns true with the
    /// clamped time left in the current window.
    /// </summary>
    public bool Tick(float now, bool reloading, float reloadTime, int clip, out float remaining)
    {
        remaining = 0f;
        if (!reloading)
        {
            // Not reloading: stop the clock.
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
            var delta = now - _lastIncrementAt;
            _lastIncrementAt = now;
            // Each per-round increment restarts the clock.
            _start = now;
            _lastClip = clip;
            // A plausible observed per-round duration replaces the configured window.
            if (delta > TimerPolicy.MinimumWindowSeconds && delta < MaxObservedWindow)
            {
                _window = delta;
                _estimated = true;
            }
            else
            {
                _window = TimerPolicy.Window(reloadTime);
                _estimated = false;
            }
        }

        // For example, a window of 2 started at 10 gives 1.5 at now 10.5, and stays at 0 after 12
        // instead of going negative.
        var value = _window - (now - _start);
        remaining = value > 0f ? value : 0f;
        return true;
    }
}
