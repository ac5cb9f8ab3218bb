/*
 * Picks the final row for each equipment kind by combining the tracker's view with the live item
 * state. The weapon and scanner rows always show something, whether a countdown, "--", READY or
 * RELOAD, while the melee and glue gun rows hide outside their charge state. In every method the
 * order of checks sets precedence, and a cancellation outranks everything, including a visible
 * tracker row.
 */
namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Pure display contract shaping the reload/scanner/melee/glue gun rows.
/// </summary>
public static partial class TimerDisplayPolicy
{
    public static TimerRowView ForWeapon(
        TimerRowView trackerView,
        bool reloading,
        bool clipKnown,
        int clip,
        int maxClip,
        bool cancelled,
        bool overrunHidden,
        bool sessionSuppressed,
        string readyText)
    {
        if (cancelled)
        {
            return Pending();
        }
        // A visible tracker row, whether a countdown or a held READY, wins over anything derived
        // from clip state below.
        if (trackerView.Visible)
        {
            return trackerView;
        }
        // The tracker view is known to be hidden here and at least one flag is set, so
        // ForAlwaysVisible always yields the neutral "--" row.
        if (reloading || overrunHidden || sessionSuppressed)
        {
            return TimerRowView.ForAlwaysVisible(
                trackerView,
                sampleActive: reloading,
                overrunHidden: overrunHidden,
                readyText: readyText,
                sampleCancelled: false,
                sessionSuppressed: sessionSuppressed,
                showIdleReady: false);
        }
        // Without a known clip and a positive capacity, the row cannot tell full from partial, so
        // it stays pending.
        if (!clipKnown || maxClip <= 0)
        {
            return Pending();
        }
        // A full idle clip shows the ready text in the completion tone. Unlike the tracker's
        // READY, this one is not held for a limited time.
        if (clip >= maxClip)
        {
            return TimerRowView.Toned(
                TimerRowView.IdleTextOr(readyText),
                TimerRowTone.Completion);
        }
        // Not reloading and not full: prompt a reload, with the empty tone when the clip is empty.
        return TimerRowView.Toned(
            TimerRowView.ReloadText,
            clip > 0 ? TimerRowTone.ReloadAvailable : TimerRowTone.ReloadEmpty);
    }

    public static TimerRowView ForScanner(
        TimerRowView trackerView,
        bool recharging,
        bool cancelled,
        bool overrunHidden,
        bool sessionSuppressed,
        string readyText)
    {
        if (cancelled)
        {
            return Pending();
        }
        if (trackerView.Visible)
        {
            return trackerView;
        }
        // As with the weapon row, this branch always ends in "--".
        if (recharging || overrunHidden || sessionSuppressed)
        {
            return TimerRowView.ForAlwaysVisible(
                trackerView,
                sampleActive: recharging,
                overrunHidden: overrunHidden,
                readyText: readyText,
                sampleCancelled: false,
                sessionSuppressed: sessionSuppressed,
                showIdleReady: false);
        }
        // An idle scanner always reads ready, because it has no capacity to check.
        return TimerRowView.Toned(
            TimerRowView.IdleTextOr(readyText),
            TimerRowTone.Completion);
    }

    public static TimerRowView ForMelee(
        TimerRowView trackerView,
        bool inChargeState,
        bool done,
        bool releaseWarning,
        bool cancelled,
        string readyText)
    {
        // Outside the charge state, or after a cancel, the melee row is hidden rather than
        // pending.
        if (!inChargeState || cancelled)
        {
            return TimerRowView.Hidden;
        }
        // A live charging countdown stays visible even while the release warning applies.
        if (trackerView.Visible && !trackerView.Ready)
        {
            return trackerView;
        }
        if (releaseWarning)
        {
            return TimerRowView.Toned(
                TimerRowView.WarningText,
                TimerRowTone.Warning);
        }
        // Only a visible READY row from the tracker can reach this point, because live countdowns
        // returned earlier.
        if (trackerView.Visible)
        {
            return trackerView;
        }
        // Native done with no tracker READY still shows the ready text, for example when the
        // charge was not watched from its start.
        if (done)
        {
            return TimerRowView.Toned(
                TimerRowView.IdleTextOr(readyText),
                TimerRowTone.Completion);
        }
        return Pending();
    }

    public static TimerRowView ForGlueGun(
        TimerPolicy policy,
        bool charging,
        bool shotsKnown,
        int shots,
        bool elapsedKnown,
        float elapsedSeconds)
    {
        // The glue gun readout exists only while charging, and its text comes wholly from the
        // policy formatter.
        if (!charging)
        {
            return TimerRowView.Hidden;
        }
        return TimerRowView.Toned(
            (policy ?? TimerPolicy.Default()).FormatGlueGunCharge(shotsKnown, shots, elapsedKnown, elapsedSeconds),
            TimerRowTone.Neutral);
    }

    private static TimerRowView Pending()
        => TimerRowView.Toned(TimerRowView.PendingText, TimerRowTone.Neutral);
}
