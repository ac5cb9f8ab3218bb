/*
 * Holds display settings for timer rows and formats countdown, elapsed and glue gun texts. The
 * constructor applies the default values without checks, while Sanitized clamps user settings into
 * safe ranges. Countdowns round up and elapsed times round down to DecimalDigits, each with a
 * small epsilon that absorbs float error. All numbers are formatted with the invariant culture.
 */
using System;
using System.Globalization;

namespace SelroTra.EquipmentTimers.Timers;

public sealed class TimerPolicy
{
    public const float DefaultReadyHoldSeconds = 0.6f;
    public const float DefaultOverrunGraceSeconds = 2.5f;
    public const float MinimumWindowSeconds = 0.05f;

    public TimerPolicy()
    {
        ReadyHoldSeconds = DefaultReadyHoldSeconds; OverrunGraceSeconds = DefaultOverrunGraceSeconds;
        UnitSuffix = true; ReadyText = "READY"; DecimalDigits = 1;
    }

    public float ReadyHoldSeconds { get; set; }
    public float OverrunGraceSeconds { get; set; }
    public bool UnitSuffix { get; set; }
    public string ReadyText { get; set; }
    public int DecimalDigits { get; set; }
    public static TimerPolicy Default() => new();

    /// <summary>
    /// Ready hold is clamped to 0.2..3, overrun grace to 0.5..10 and digits to 0..2, and NaN
    /// becomes the minimum. A blank ready text falls back to "READY", and any other text is
    /// trimmed.
    /// </summary>
    public static TimerPolicy Sanitized(
        float readyHoldSeconds,
        float overrunGraceSeconds,
        bool unitSuffix,
        string readyText,
        int decimalDigits) => new()
        {
            ReadyHoldSeconds = Clamp(readyHoldSeconds, 0.2f, 3f),
            OverrunGraceSeconds = Clamp(overrunGraceSeconds, 0.5f, 10f),
            UnitSuffix = unitSuffix,
            ReadyText = string.IsNullOrWhiteSpace(readyText) ? "READY" : readyText.Trim(),
            DecimalDigits = Math.Clamp(decimalDigits, 0, 2)
        };

    public string FormatCountdown(float remaining) => FormatCountdown(remaining, false);

    // Approximate values use a "~" prefix.
    public string FormatCountdown(float remaining, bool approximate)
    {
        var prefix = approximate ? "~" : string.Empty;
        var value = remaining > 0f ? remaining : 0f;
        var scale = Math.Pow(10, DecimalDigits);
        // Rounds up so a countdown never shows less than is left. With 1 digit, 1.23 becomes
        // ceil(12.2999) / 10 = 1.3, while 1.2 stays 1.2 because the epsilon absorbs float error.
        var displayed = Math.Ceiling((value * scale) - 0.0001) / scale;
        if (displayed <= 0)
        {
            displayed = 0f;
        }
        // With zero digits the value is already whole after ceiling, so it is printed as an
        // integer, for example "2s".
        if (DecimalDigits <= 0)
        {
            return prefix + ((long)displayed).ToString(CultureInfo.InvariantCulture)
                + (UnitSuffix ? "s" : string.Empty);
        }
        var format = "0." + new string('0', DecimalDigits);
        return prefix + displayed.ToString(format, CultureInfo.InvariantCulture)
            + (UnitSuffix ? "s" : string.Empty);
    }

    /// Display truncation (floor, not ceiling). Negative/zero input is clamped to zero up front.
    public string FormatElapsed(float elapsedSeconds)
    {
        var value = elapsedSeconds > 0 ? elapsedSeconds : 0f;
        var scale = Math.Pow(10, DecimalDigits);
        // Rounds down, so 1.29 with 1 digit becomes floor(12.9001) / 10 = 1.2. The epsilon keeps a
        // float just under 1.3 from showing 1.2.
        var displayed = Math.Floor((value * scale) + 0.0001) / scale;
        if (displayed <= 0)
        {
            displayed = 0f;
        }
        if (DecimalDigits <= 0)
        {
            return ((long)displayed).ToString(CultureInfo.InvariantCulture)
                + (UnitSuffix ? "s" : string.Empty);
        }
        var format = "0." + new string('0', DecimalDigits);
        return displayed.ToString(format, CultureInfo.InvariantCulture)
            + (UnitSuffix ? "s" : string.Empty);
    }

    /// <summary>
    /// Builds texts such as "3x 1.2s". Unknown or negative shots show "--". With the elapsed time
    /// unknown, the result is "3x --" when shots are known and plain "--" when they are not.
    /// </summary>
    public string FormatGlueGunCharge(bool shotsKnown, int shots, bool elapsedKnown, float elapsedSeconds)
    {
        var shotText = shotsKnown && shots >= 0
            ? shots.ToString(CultureInfo.InvariantCulture)
            : TimerRowView.PendingText;
        if (!elapsedKnown)
        {
            return shotsKnown ? shotText + UnitSeparator + TimerRowView.PendingText : TimerRowView.PendingText;
        }
        return shotText + UnitSeparator + FormatElapsed(elapsedSeconds);
    }

    public string UnitSeparator => "x ";

    /// <summary>
    /// NaN maps to min, so a corrupt setting falls to the lower bound instead of passing through.
    /// </summary>
    public static float Clamp(float value, float min, float max)
    {
        if (float.IsNaN(value))
        {
            return min;
        }
        if (value < min)
        {
            return min;
        }
        return value > max ? max : value;
    }

    /// <summary>
    /// Floors the window at 0.05 seconds. A NaN input also gives 0.05, because the comparison is
    /// false.
    /// </summary>
    public static float Window(float reloadSeconds)
        => reloadSeconds > MinimumWindowSeconds ? reloadSeconds : MinimumWindowSeconds;
}
