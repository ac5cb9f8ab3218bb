/*
 * Validates the scanner's recharge duration and works out how much recharge time is left from the
 * start timestamp. Each Try method fails, leaving 0 in its output, as soon as an input is missing,
 * non-finite or out of order.
 */
namespace SelroTra.EquipmentTimers.Timers;

public static class ScannerRechargePolicy
{
    /// <summary>
    /// The effective duration is accepted only when an owner exists, the modifier was read, and
    /// both the base and effective durations are finite and positive.
    /// </summary>
    public static bool TryEffectiveDuration(
        bool hasOwner,
        bool modifierRead,
        float baseDuration,
        float effectiveDuration,
        out float duration)
    {
        duration = 0f;
        if (!hasOwner || !modifierRead || !IsFinitePositive(baseDuration) || !IsFinitePositive(effectiveDuration))
        {
            return false;
        }
        duration = effectiveDuration;
        return true;
    }

    /// <summary>
    /// A start time later than now, or a negative time, fails. Otherwise remaining is start plus
    /// duration minus now, for example 10 + 5 - 12 = 3. It goes negative once the recharge is
    /// overdue.
    /// </summary>
    public static bool TryRemaining(float duration, float rechargeStartTime, float now, out float remaining)
    {
        remaining = 0f;
        if (!IsFinitePositive(duration)
            || !IsFinite(rechargeStartTime)
            || rechargeStartTime < 0f
            || !IsFinite(now)
            || now < 0f
            || rechargeStartTime > now)
        {
            return false;
        }
        var value = rechargeStartTime + duration - now;
        if (!IsFinite(value))
        {
            return false;
        }
        remaining = value;
        return true;
    }

    private static bool IsFinitePositive(float value) => IsFinite(value) && value > 0f;
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
