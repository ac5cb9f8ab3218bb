/*
 * Decides when a newly seen anchor (label) pointer may replace the held one. ShouldAdopt only
 * reports a decision and never changes the held value, so a caller must call Commit or Hold after
 * a true result. A pending start time records when a differing candidate was first seen while the
 * held pointer was unusable. It is cleared whenever the held pointer is confirmed, kept or
 * replaced.
 */
namespace SelroTra.EquipmentTimers.Diagnostics;

/// <summary>
/// Latch for the adopted anchor (label) pointer. A different pointer replaces the held one
/// only while the held one is unusable: at once when the caller knows it is inactive, or
/// after it has stayed unusable for the hold window. Pure timing logic; a non-finite now
/// never holds back a replacement.
/// </summary>
internal sealed class AnchorLatch
{
    public const float DefaultHoldSeconds = 0.35f;

    private long _held;
    /// <summary>
    /// NaN means no replacement is pending.
    /// </summary>
    private float _pendingSince = float.NaN;

    public long Held => _held;

    public bool IsHolding => _held != 0;

    public bool ShouldAdopt(long candidate, bool heldUsable, float now, float holdSeconds, bool heldInactive)
    {
        if (candidate == 0)
        {
            return false;
        }

        if (_held == candidate)
        {
            _pendingSince = float.NaN;
            return false;
        }

        if (_held != 0 && heldUsable)
        {
            // The held pointer is still usable; keep it.
            _pendingSince = float.NaN;
            return false;
        }

        if (_held == 0)
        {
            return true;
        }

        if (heldInactive)
        {
            // The held pointer is known inactive; no unusable window is required.
            _pendingSince = float.NaN;
            return true;
        }

        // The window starts at the first unusable visit and later candidates do not restart it:
        // with a candidate first seen at 10.0 and the default 0.35 s hold, adoption is refused
        // until now reaches 10.35.
        if (float.IsNaN(_pendingSince))
        {
            _pendingSince = now;
        }

        // A negative hold counts as zero, which allows adoption on the first unusable visit.
        float hold = holdSeconds > 0f ? holdSeconds : 0f;
        if (!float.IsNaN(now) && now - _pendingSince < hold)
        {
            return false;
        }

        return true;
    }

    public bool ShouldAdopt(long candidate, bool heldUsable, float now, float holdSeconds)
    {
        return ShouldAdopt(candidate, heldUsable, now, holdSeconds, heldInactive: false);
    }

    public bool ShouldAdopt(long candidate, bool heldUsable, float now)
    {
        return ShouldAdopt(candidate, heldUsable, now, DefaultHoldSeconds, heldInactive: false);
    }

    /// <summary>
    /// Commit a successful adoption. A zero pointer leaves the latch unchanged and returns
    /// false.
    /// </summary>
    public bool Commit(long pointer)
    {
        if (pointer == 0)
        {
            return false;
        }

        _held = pointer;
        _pendingSince = float.NaN;
        return true;
    }

    public void Hold(long pointer)
    {
        Commit(pointer);
    }

    public void CancelPending()
    {
        _pendingSince = float.NaN;
    }

    public void Reset()
    {
        _held = 0;
        _pendingSince = float.NaN;
    }
}
