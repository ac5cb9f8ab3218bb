/*
 * Colour helpers for the timer labels: parse the configured ready colour, derive the reload
 * label's colour and blink alpha from magazine and reserve state, and compute the reserve figures
 * those use; channels are kept as 0-1 floats.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Ui;

public readonly struct TimerColor
{
    private TimerColor(float r, float g, float b)
    {
        R = r;
        G = g;
        B = b;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }

    public static TimerColor DefaultReady { get { return new TimerColor(0.42f, 0.95f, 0.35f); } }

    /// <summary>
    /// Reserve slots beyond one magazine: a total of 100 with a clip of 30 gives 70; a negative
    /// clip, or a total no larger than the clip, gives 0.
    /// </summary>
    public static int FrontReserveCapacity(int totalCapacity, int clipCapacity)
    {
        return clipCapacity >= 0 && totalCapacity > clipCapacity ? totalCapacity - clipCapacity : 0;
    }

    /// <summary>
    /// Fill fraction with rounds capped at capacity: 35 of 70 gives 0.5 and 90 of 70 gives 1;
    /// negative rounds or zero capacity give null.
    /// </summary>
    public static float? ReserveRatio(int rounds, int capacity)
    {
        return rounds >= 0 && capacity > 0 ? (float?)(Math.Min(rounds, capacity) / (float)capacity) : null;
    }

    /// <summary>
    /// Without a ratio only emptiness decides; with one, each channel runs linearly from the r=0
    /// end to the r=1 end, which equals the non-empty colour, so r=0.5 gives (0.885, 0.45, 0.225).
    /// </summary>
    public static TimerColor Reload(bool emptyMagazine, float? reserveRatio)
    {
        if (reserveRatio == null)
        {
            return emptyMagazine ? new TimerColor(0.95f, 0.32f, 0.30f) : new TimerColor(0.95f, 0.79f, 0.30f);
        }
        var r = reserveRatio.Value;
        return new TimerColor(0.82f + 0.13f * r, 0.11f + 0.68f * r, 0.15f + 0.15f * r);
    }

    // An empty reserve blinks; anything else stays solid.
    public static float ReloadAlpha(float? reserveRatio, float now)
    {
        // A null ratio compares unequal to 0, so only a known empty reserve blinks, dimmed to 0.25
        // for the second half of each second of now.
        return reserveRatio == 0f && (now % 1f) >= 0.5f ? 0.25f : 1f;
    }

    public static bool TryParse(string text, out TimerColor color)
    {
        color = DefaultReady;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var value = text.Trim();
        if (value.StartsWith("#", StringComparison.Ordinal))
        {
            value = value.Substring(1);
            if (value.Length != 6)
            {
                return false;
            }
            if (!TryHex(value, 0, out var r) || !TryHex(value, 2, out var g) || !TryHex(value, 4, out var b))
            {
                return false;
            }
            color = new TimerColor(r, g, b);
            return true;
        }

        var parts = value.Split(',');
        if (parts.Length != 3)
        {
            return false;
        }
        if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var red) ||
            !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var green) ||
            !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var blue))
        {
            return false;
        }
        // One channel above 1 switches all three to the 0-255 scale: '255,128,0' gives (1, about
        // 0.502, 0), while '1,1,1' stays (1,1,1); negative channels clamp to 0.
        var scale = red > 1f || green > 1f || blue > 1f ? 1f / 255f : 1f;
        color = new TimerColor(Clamp01(red * scale), Clamp01(green * scale), Clamp01(blue * scale));
        return true;
    }

    private static bool TryHex(string value, int offset, out float channel)
    {
        channel = 0f;
        if (!byte.TryParse(value.Substring(offset, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
        {
            return false;
        }
        channel = hex / 255f;
        return true;
    }

    private static float Clamp01(float value)
    {
        return value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
