/*
 * Turns a settings string into an RGB color with each channel in 0 to 1. Every failure returns
 * false and leaves DefaultReady in the output.
 */
using System;
using System.Globalization;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>
/// Settings color parsing for runtime-only row TextMeshPro appearance.
/// </summary>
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

    /// <summary>
    /// Default ready tint, used when settings are missing or invalid.
    /// </summary>
    public static TimerColor DefaultReady { get; } = new(0.42f, 0.95f, 0.35f);

    /// <summary>
    /// Accepts <c>#RRGGBB</c>, comma-separated <c>0-1</c> channels, or
    /// comma-separated <c>0-255</c> channels. Values clamp deterministically.
    /// </summary>
    public static bool TryParse(string? text, out TimerColor color)
    {
        // Set before any check so every false return hands back the default tint.
        color = DefaultReady;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        string raw = text.Trim();
        if (raw.StartsWith("#", StringComparison.Ordinal))
        {
            raw = raw.Substring(1);
            // After the '#', exactly six hex digits are required, for example "#FF8000" gives 1,
            // about 0.502, and 0.
            if (raw.Length != 6)
                return false;
            if (!TryHex(raw, 0, out float hr) || !TryHex(raw, 2, out float hg)
                || !TryHex(raw, 4, out float hb))
                return false;
            color = new TimerColor(hr, hg, hb);
            return true;
        }

        // Anything not starting with '#' must be three invariant-culture numbers separated by
        // commas, such as "255,128,0" or "0.5,1,0.2".
        string[] parts = raw.Split(',');
        if (parts.Length != 3)
            return false;
        if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float a)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float b)
            || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float c))
            return false;
        // Any channel above one means the values are 0-255 channels.
        bool byteRange = a > 1f || b > 1f || c > 1f;
        // For example, "255,128,0" has a channel above one, so each is divided by 255, giving 1,
        // about 0.502, and 0. "1,1,1" stays white, and negative values clamp to 0.
        float scale = byteRange ? (1f / 255f) : 1f;
        color = new TimerColor(Clamp01(a * scale), Clamp01(b * scale), Clamp01(c * scale));
        return true;
    }

    private static bool TryHex(string value, int offset, out float channel)
    {
        channel = 0f;
        // Reads two hex digits at the offset as one byte, so the channel is 0 to 255 divided by
        // 255.
        if (!byte.TryParse(value.Substring(offset, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out byte b))
            return false;
        channel = b / 255f;
        return true;
    }

    private static float Clamp01(float value)
    {
        if (value < 0f)
            return 0f;
        if (value > 1f)
            return 1f;
        return value;
    }
}
