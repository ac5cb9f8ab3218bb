/*
 * Describes one immutable timer row: whether it shows, its text and its colour tone. The factories
 * set Visible to true, and the default value is the hidden row. Ready is derived from the tone, so
 * any row in the completion tone counts as ready.
 */
namespace SelroTra.EquipmentTimers.Timers;

public readonly struct TimerRowView
{
    public const string PendingText = "--";
    public const string IdleText = "READY";
    public const string ReloadText = "RELOAD";
    public const string WarningText = "!";

    private TimerRowView(bool visible, string text, TimerRowTone tone)
    {
        Visible = visible;
        Text = text;
        Tone = tone;
    }

    public bool Visible { get; }
    public string Text { get; }
    public TimerRowTone Tone { get; }
    public bool Ready => Tone == TimerRowTone.Completion;

    /// <summary>
    /// The default struct has Visible false and a null Text, so callers must check Visible before
    /// reading Text.
    /// </summary>
    public static TimerRowView Hidden => default;

    public static TimerRowView Countdown(string text)
        => new(true, text, TimerRowTone.Neutral);

    public static TimerRowView Completed(string text)
        => new(true, text, TimerRowTone.Completion);

    public static TimerRowView Toned(string text, TimerRowTone tone)
        => new(true, text, tone);

    /// Always-visible surfaces (weapon/scanner rows): a visible view wins; an active, cancelled,
    /// overrun or suppressed state shows plain "--"; otherwise the idle text, unless idle is hidden.
    public static TimerRowView ForAlwaysVisible(
        TimerRowView view,
        bool sampleActive,
        bool overrunHidden,
        string readyText,
        bool sampleCancelled = false,
        bool sessionSuppressed = false,
        bool showIdleReady = true)
    {
        if (view.Visible)
        {
            return view;
        }
        if (sampleActive || sampleCancelled || overrunHidden || sessionSuppressed)
        {
            return new TimerRowView(true, PendingText, TimerRowTone.Neutral);
        }
        // The idle text here uses the neutral tone, so unlike completion rows it does not report
        // Ready.
        return showIdleReady
            ? new TimerRowView(true, IdleTextOr(readyText), TimerRowTone.Neutral)
            : Hidden;
    }

    /// The configured ready text, or the default idle text when it is blank.
    public static string IdleTextOr(string readyText)
    {
        // Whitespace-only text also falls back to "READY".
        return string.IsNullOrWhiteSpace(readyText) ? IdleText : readyText;
    }
}
