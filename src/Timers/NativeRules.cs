/*
 * Holds pure completion and input predicates for the melee charge, reload and scanner timers, plus
 * charge-pressure arithmetic. Every float input is checked for NaN and infinity, and an unusable
 * value gives false or a failed Try result rather than a guess. TimerTracker calls
 * IsReloadComplete and IsScannerComplete when a session ends, so these rules decide whether READY
 * is ever shown.
 */
namespace SelroTra.EquipmentTimers.Timers;

public static class NativeRules
{
    private const float MinimumWindow = 0.05f;

    /// <summary>
    /// The native done flag always wins. Otherwise a window of 0.05 or less, or a non-positive
    /// elapsed time, never completes. The 0.0001 tolerance lets elapsed 1.99995 against a window of
    /// 2 count as complete.
    /// </summary>
    public static bool IsChargeComplete(bool nativeDone, float elapsed, float maxDamageTime)
    {
        if (nativeDone)
        {
            return true;
        }
        if (!(maxDamageTime > MinimumWindow) || !(elapsed > 0f))
        {
            return false;
        }
        return elapsed >= maxDamageTime - 0.0001f;
    }

    /// <summary>
    /// A full clip completes at once. Otherwise completion needs the clip to have grown and the
    /// reserve to have gone from a known positive count to a known zero, such as start 3, now 0.
    /// Any unknown reserve, or a reserve that was already 0 at the start, gives false.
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
    /// A scanner that is not recharging counts as complete. While it is recharging, an unknown or
    /// non-finite remaining time stays incomplete, and only a remaining of 0 or less completes.
    /// </summary>
    public static bool IsScannerComplete(bool rechargingNow, bool remainingKnown, float remaining)
    {
        if (!rechargingNow)
        {
            return true;
        }
        if (!remainingKnown || float.IsNaN(remaining) || float.IsInfinity(remaining))
        {
            return false;
        }
        return remaining <= 0f;
    }

    /// <summary>
    /// There is no charge input while firing or re-charging, and the pressure must be finite and
    /// above zero.
    /// </summary>
    public static bool IsChargeInput(bool fireButtonDown, bool reCharging, bool firing, float pressure)
        => !(firing || reCharging) && fireButtonDown && IsFinitePositive(pressure);

    /// <summary>
    /// Rescales pressure onto the span above the fire threshold. With progressToFire 0.2 and
    /// pressure 0.6 the result is (0.6-0.2)/0.8 = 0.5, clamped to 0..1. A negative threshold counts
    /// as 0, and a threshold of about 1 or more leaves no span and fails.
    /// </summary>
    public static bool TryNormalizedChargePressure(float pressure, float progressToFire, out float normalized)
    {
        normalized = 0f;
        if (!IsFinite(pressure) || !IsFinite(progressToFire))
        {
            return false;
        }

        var start = progressToFire < 0f ? 0f : progressToFire;
        var remaining = 1f - start;
        if (!(remaining > 0.0001f))
        {
            return false;
        }

        var value = (pressure - start) / remaining;
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return false;
        }
        normalized = value < 0f ? 0f : value > 1f ? 1f : value;
        return true;
    }

    public static bool IsFireThresholdPassed(float pressure, float progressToFire)
        => IsFinite(pressure)
            && IsFinite(progressToFire)
            && pressure > progressToFire;

    /// <summary>
    /// Converts pressure, clamped to 0..1, into seconds of charge. For example, pressure 0.5 with
    /// timeToMaxPressure 2 gives 1 second. A non-positive time to max fails.
    /// </summary>
    public static bool TryElapsedCharge(float pressure, float timeToMaxPressure, out float elapsed)
    {
        elapsed = 0f;
        if (!IsFinite(pressure) || !IsFinitePositive(timeToMaxPressure))
        {
            return false;
        }

        var clamped = pressure < 0f ? 0f : pressure > 1f ? 1f : pressure;
        var value = clamped * timeToMaxPressure;
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return false;
        }
        elapsed = value;
        return true;
    }

    /// <summary>
    /// An event id of 0 is never posted, even when cues are enabled.
    /// </summary>
    public static bool ShouldPostReadyCue(bool enabled, uint eventId) => enabled && eventId != 0;

    private static bool IsFinitePositive(float value) => IsFinite(value) && value > 0f;
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
