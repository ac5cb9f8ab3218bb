/*
 * Holds the spacing ratios and opacity for timer rows and turns a row tone into a Unity colour.
 * Completion rows get the opaque ready colour, and both reload tones take a colour from
 * TimerColor.Reload at the alpha the caller passes. Warning rows use the fixed danger red, and
 * every other tone keeps the native text colour at the style's own alpha.
 */
using UnityEngine;
using SelroTra.EquipmentTimers.Timers;

namespace SelroTra.EquipmentTimers.Ui;

internal readonly struct TimerStyle
{
    public TimerStyle(
        float gapRatio,
        float minGap,
        float maxGap,
        float widthRatio,
        float minWidth,
        Color readyColor,
        float alpha)
    {
        GapRatio = gapRatio;
        MinGap = minGap;
        MaxGap = maxGap;
        WidthRatio = widthRatio;
        MinWidth = minWidth;
        ReadyColor = readyColor;
        Alpha = alpha;
    }

    public float GapRatio { get; }
    public float MinGap { get; }
    public float MaxGap { get; }
    public float WidthRatio { get; }
    public float MinWidth { get; }
    public Color ReadyColor { get; }
    public float Alpha { get; }
    public static Color DangerColor => new(0.95f, 0.32f, 0.3f, 1f);

    public static TimerStyle Default
    {
        get
        {
            // The ready colour is rebuilt with alpha 1, so it is always opaque whatever
            // TimerColor.DefaultReady carries.
            var ready = TimerColor.DefaultReady;
            return new TimerStyle(
                gapRatio: 0.22f,
                minGap: 2f,
                maxGap: 40f,
                widthRatio: 4f,
                minWidth: 24f,
                readyColor: new Color(ready.R, ready.G, ready.B, 1f),
                alpha: 0.92f);
        }
    }

    /// <summary>
    /// Keeps the native RGB and swaps in Alpha, so with Default a white native colour becomes white
    /// at 0.92 opacity.
    /// </summary>
    public Color Neutral(Color native)
        => new(native.r, native.g, native.b, Alpha);

    public Color Ready()
        => new(ReadyColor.r, ReadyColor.g, ReadyColor.b, 1f);

    /// <summary>
    /// reserveRatio and reloadAlpha only matter for the two reload tones. Every other branch
    /// ignores them.
    /// </summary>
    public Color Tone(TimerRowTone tone, Color native, float? reserveRatio, float reloadAlpha) =>
        tone switch
        {
            TimerRowTone.Completion => Ready(),
            TimerRowTone.ReloadAvailable or TimerRowTone.ReloadEmpty =>
                TimerColorTone(TimerColor.Reload(
                    emptyMagazine: tone == TimerRowTone.ReloadEmpty,
                    reserveRatio: reserveRatio), reloadAlpha),
            TimerRowTone.Warning => DangerColor,
            _ => Neutral(native)
        };

    private static Color TimerColorTone(TimerColor color, float alpha)
        => new(color.R, color.G, color.B, alpha);
}
