/*
 * Pins down the timer rules that turn game samples into HUD row text. TimerPolicy clamps settings
 * and formats numbers, and ReloadClock turns reload ticks into a remaining time. TimerTracker
 * turns a stream of TimerSample values into visible, ready or hidden rows and counts completions,
 * and TimerDisplayPolicy picks each equipment's final row. NativeRules and ScannerRechargePolicy
 * hold the completion, input and duration checks. Clock and tracker tests feed samples in rising
 * time order to a single instance, so each assert depends on the samples before it.
 */
using SelroTra.EquipmentTimers.Timers;
using Xunit;

namespace EquipmentTimers.Tests;

public class TimerPolicyRulesTests
{
    [Fact]
    public void Sanitized_ClampsAndTrims()
    {
        // A NaN hold drops to the 0.2 minimum, grace 0.1 rises to 0.5, the text is trimmed and
        // digits -1 becomes 0. At the top, hold 5 is capped to 3 and grace 20 to 10, blank text
        // falls back to 'READY', and digits are capped to 2.
        var low = TimerPolicy.Sanitized(float.NaN, 0.1f, true, "  Go  ", -1);
        Assert.Equal((0.2f, 0.5f, "Go", 0), (low.ReadyHoldSeconds, low.OverrunGraceSeconds, low.ReadyText, low.DecimalDigits));

        var high = TimerPolicy.Sanitized(5f, 20f, true, "   ", 7);
        Assert.Equal((3f, 10f, "READY", 2), (high.ReadyHoldSeconds, high.OverrunGraceSeconds, high.ReadyText, high.DecimalDigits));
    }

    [Theory]
    [InlineData(1, true, 1.23f, false, "1.3s")]
    [InlineData(1, true, 1.2f, false, "1.2s")]
    [InlineData(1, true, -3f, false, "0.0s")]
    [InlineData(0, false, 1.2f, true, "~2")]
    public void FormatCountdown_RoundsUp(int digits, bool suffix, float remaining, bool approximate, string expected)
    {
        // Countdowns round up to the digit count, so 1.23 shows 1.3s. 1.2f, stored just above 1.2,
        // still shows 1.2s, and negatives show 0.0s. Approximate text takes a '~' prefix, so 1.2
        // with no digits and no suffix becomes '~2'.
        var policy = new TimerPolicy { DecimalDigits = digits, UnitSuffix = suffix };

        Assert.Equal(expected, policy.FormatCountdown(remaining, approximate));
    }

    [Theory]
    [InlineData(1, 1.29f, "1.2s")]
    [InlineData(1, 1.3f, "1.3s")]
    [InlineData(0, 2.9f, "2s")]
    public void FormatElapsed_RoundsDown(int digits, float elapsed, string expected)
    {
        // Elapsed time rounds down: 1.29 shows 1.2s and 2.9 with no digits shows 2s. 1.3f, stored
        // just below 1.3, still shows 1.3s.
        Assert.Equal(expected, new TimerPolicy { DecimalDigits = digits }.FormatElapsed(elapsed));
    }

    [Theory]
    [InlineData(true, 3, true, 1.25f, "3x 1.2s")]
    [InlineData(true, 3, false, 0f, "3x --")]
    [InlineData(false, 3, false, 0f, "--")]
    [InlineData(true, -1, true, 1f, "--x 1.0s")]
    public void FormatGlueGunCharge_PendingParts(bool shotsKnown, int shots, bool elapsedKnown, float elapsed, string expected)
    {
        // Shots and elapsed are formatted separately, each replaced by '--' when unknown or
        // negative, and with neither known the text is just '--'. The elapsed part rounds down, so
        // 1.25 becomes 1.2s.
        Assert.Equal(expected, TimerPolicy.Default().FormatGlueGunCharge(shotsKnown, shots, elapsedKnown, elapsed));
    }

    [Theory]
    [InlineData(2f, 2f)]
    [InlineData(0.01f, 0.05f)]
    [InlineData(float.NaN, 0.05f)]
    public void Window_FlooredAtMinimum(float reload, float expected)
    {
        // The reload window is floored at 0.05 s, and NaN also becomes 0.05.
        Assert.Equal(expected, TimerPolicy.Window(reload));
    }
}

public class ReloadClockRulesTests
{
    [Fact]
    public void Tick_CountsDownConfiguredWindow_ClampsAtZero()
    {
        var clock = new ReloadClock();
        // Tick takes time, reloading flag, window and clip count, and the first reloading tick
        // starts the window.
        clock.Tick(10f, true, 2f, 5, out _);

        // Half a second into a 2 s window leaves 1.5. By 13 the window has passed, and remaining
        // is clamped at 0 rather than going negative.
        Assert.True(clock.Tick(10.5f, true, 2f, 5, out float remaining));
        Assert.Equal(1.5f, remaining);
        clock.Tick(13f, true, 2f, 5, out remaining);
        Assert.Equal(0f, remaining);
        Assert.False(clock.Estimated);
    }

    [Fact]
    public void Tick_ClipRise_UsesMeasuredPerRoundGap()
    {
        var clock = new ReloadClock();
        clock.Tick(10f, true, 2f, 1, out _);
        // The clip rose from 1 to 2 after 0.8 s, and that gap becomes the per-round estimate.
        // Remaining restarts at 0.8 with Estimated true, then counts down to 0.4 by 11.2.
        clock.Tick(10.8f, true, 2f, 2, out float remaining);

        Assert.True(clock.Estimated);
        Assert.Equal(0.8f, remaining, 4);
        clock.Tick(11.2f, true, 2f, 2, out remaining);
        Assert.Equal(0.4f, remaining, 4);
    }

    [Fact]
    public void Tick_ImplausibleGap_FallsBackToConfiguredWindow()
    {
        var clock = new ReloadClock();
        clock.Tick(10f, true, 2f, 1, out _);
        // A 6 s gap between rounds is not used against the 2 s window. Remaining restarts at the
        // configured 2, not estimated.
        clock.Tick(16f, true, 2f, 2, out float remaining);

        Assert.False(clock.Estimated);
        Assert.Equal(2f, remaining);
    }

    [Fact]
    public void Tick_NotReloading_StopsAndNextReloadStartsFresh()
    {
        var clock = new ReloadClock();
        clock.Tick(10f, true, 2f, 1, out _);
        clock.Tick(10.8f, true, 2f, 2, out _);

        // A non-reloading tick returns false with 0 and drops the measured gap. The next reload
        // starts from the window, here 0 floored to 0.05, not estimated.
        Assert.False(clock.Tick(11f, false, 2f, 2, out float stopped));
        Assert.Equal(0f, stopped);
        clock.Tick(20f, true, 0f, 2, out float fresh);
        Assert.Equal(0.05f, fresh);
        Assert.False(clock.Estimated);
    }
}

public class TimerTrackerRulesTests
{
    /// <summary>
    /// Builds a sample with remaining time and scanner state marked known, so only activity and
    /// remaining vary between calls.
    /// </summary>
    private static TimerSample S(TimerKind kind, float now, bool active, float remaining = 1f) => new()
    {
        Kind = kind, Now = now, Active = active, Remaining = remaining,
        RemainingKnown = true, ScannerStateKnown = true,
    };

    /// <summary>
    /// A reload sample with a full clip, used as the end-of-reload signal.
    /// </summary>
    private static TimerSample Full(float now) => new() { Kind = TimerKind.Reload, Now = now, ClipFull = true };

    [Fact]
    public void WatchedReload_CompletesOnce_HoldsReadyThenHides()
    {
        var t = new TimerTracker(TimerKind.Reload, TimerPolicy.Default());
        // An idle first sample lets the tracker see the reload start; without it the reload counts
        // as already running, as the next test shows.
        t.Observe(S(TimerKind.Reload, 1f, false));

        Assert.Equal("1.5s", t.Observe(S(TimerKind.Reload, 2f, true, 1.5f)).Text);
        // The full clip completes the reload and shows READY. The default hold still shows it 0.5
        // s later and has ended by 0.7 s, with exactly one completion counted.
        Assert.Equal("READY", t.Observe(Full(3f)).Text);
        Assert.True(t.Observe(Full(3.5f)).Ready);
        Assert.False(t.Observe(Full(3.7f)).Visible);
        Assert.Equal((1, 0), (t.Completions, t.SuppressedCompletions));
    }

    [Fact]
    public void AlreadyRunningAtFirstSample_EndsWithoutReady()
    {
        var t = new TimerTracker(TimerKind.Reload, TimerPolicy.Default());
        // The first sample is already active, so the start was never seen. The end is counted in
        // SuppressedCompletions and no READY appears.
        t.Observe(S(TimerKind.Reload, 1f, true));

        Assert.False(t.Observe(Full(2f)).Visible);
        Assert.Equal((0, 1), (t.Completions, t.SuppressedCompletions));
    }

    [Fact]
    public void Cancel_SuppressesTheCue()
    {
        var t = new TimerTracker(TimerKind.Reload, TimerPolicy.Default());
        t.Observe(S(TimerKind.Reload, 1f, false));
        t.Observe(S(TimerKind.Reload, 2f, true));
        var cancelled = S(TimerKind.Reload, 2.5f, true);
        cancelled.Cancelled = true;

        // A cancelled sample hides the row at once, and the later full clip shows nothing and is
        // counted as suppressed.
        Assert.False(t.Observe(cancelled).Visible);
        Assert.False(t.Observe(Full(3f)).Visible);
        Assert.Equal((0, 1), (t.Completions, t.SuppressedCompletions));
    }

    [Fact]
    public void ZeroCountdown_HiddenAfterGrace_StallsCappedAtHalfSecond_ClipRiseShowsAgain()
    {
        var t = new TimerTracker(TimerKind.Reload, TimerPolicy.Default());
        t.Observe(S(TimerKind.Reload, 1f, false));
        t.Observe(S(TimerKind.Reload, 2f, true));

        foreach (float now in new[] { 3f, 10f, 20f, 30f, 40f })
        {
            // A zero remaining time keeps showing 0.0s. Going by the test name, each sample adds
            // at most 0.5 s of overrun however far apart the samples are, so samples 10 through 40
            // add 2.0 s.
            Assert.Equal("0.0s", t.Observe(S(TimerKind.Reload, now, true, 0f)).Text);
        }
        // By 50 the overrun reaches 2.5 s, past the default grace, so the row hides and
        // OverrunHidden is set.
        Assert.False(t.Observe(S(TimerKind.Reload, 50f, true, 0f)).Visible);
        Assert.True(t.OverrunHidden);

        var rise = S(TimerKind.Reload, 50.1f, true, 0f);
        rise.Clip = 1;
        // A rising clip counts as progress, so the hidden zero countdown shows again.
        Assert.Equal("0.0s", t.Observe(rise).Text);
    }

    [Fact]
    public void Scanner_StaleZeroAtActivation_DoesNotComplete()
    {
        var t = new TimerTracker(TimerKind.ScannerRecharge, TimerPolicy.Default());
        t.Observe(S(TimerKind.ScannerRecharge, 1f, false));

        // A zero left over at activation is shown but not taken as completion. Only the zero that
        // follows a positive remaining time completes.
        Assert.Equal("0.0s", t.Observe(S(TimerKind.ScannerRecharge, 2f, true, 0f)).Text);
        Assert.Equal("2.0s", t.Observe(S(TimerKind.ScannerRecharge, 3f, true, 2f)).Text);
        Assert.Equal("READY", t.Observe(S(TimerKind.ScannerRecharge, 5f, true, 0f)).Text);
        Assert.Equal(1, t.Completions);
    }
}

public class TimerDisplayRulesTests
{
    private static readonly TimerRowView Hidden = TimerRowView.Hidden;

    [Fact]
    public void ForWeapon_CancelOutranksTracker_VisibleTrackerWins()
    {
        var countdown = TimerRowView.Countdown("1.0s");

        // A true sixth argument cancels the weapon row and shows '--' over a visible countdown;
        // with it false, the tracker's countdown wins.
        Assert.Equal("--", TimerDisplayPolicy.ForWeapon(countdown, true, true, 0, 30, true, false, false, "GO").Text);
        Assert.Equal("1.0s", TimerDisplayPolicy.ForWeapon(countdown, false, true, 30, 30, false, false, false, "GO").Text);
    }

    [Theory]
    [InlineData(true, true, 3, 30, "GO", "--", TimerRowTone.Neutral)]
    [InlineData(false, false, 3, 30, "GO", "--", TimerRowTone.Neutral)]
    [InlineData(false, true, 3, 0, "GO", "--", TimerRowTone.Neutral)]
    [InlineData(false, true, 30, 30, " ", "READY", TimerRowTone.Completion)]
    [InlineData(false, true, 3, 30, "GO", "RELOAD", TimerRowTone.ReloadAvailable)]
    [InlineData(false, true, 0, 30, "GO", "RELOAD", TimerRowTone.ReloadEmpty)]
    public void ForWeapon_IdleRowByClip(bool reloading, bool clipKnown, int clip, int maxClip, string ready, string text, TimerRowTone tone)
    {
        // With the tracker hidden, the idle row comes from the clip. Reloading, an unknown clip or
        // a zero max gives a neutral '--'. A full clip gives READY, a blank ready text falling
        // back to 'READY'. A partial clip offers RELOAD, and an empty clip uses the empty-reload
        // tone.
        var row = TimerDisplayPolicy.ForWeapon(Hidden, reloading, clipKnown, clip, maxClip, false, false, false, ready);

        Assert.Equal((true, text, tone), (row.Visible, row.Text, row.Tone));
    }

    [Fact]
    public void ForMelee_WarningOutranksReadyButNotCountdown()
    {
        var ready = TimerRowView.Completed("READY");

        // With the second argument false, a completed row is hidden. A countdown shows even with
        // the warning condition set, while a completed READY gives way to '!' when the second,
        // third and fourth arguments are all true. READY stays when the fourth is false.
        Assert.False(TimerDisplayPolicy.ForMelee(ready, false, true, true, false, "GO").Visible);
        Assert.Equal("0.4s", TimerDisplayPolicy.ForMelee(TimerRowView.Countdown("0.4s"), true, false, true, false, "GO").Text);
        var warning = TimerDisplayPolicy.ForMelee(ready, true, true, true, false, "GO");
        Assert.Equal(("!", TimerRowTone.Warning), (warning.Text, warning.Tone));
        Assert.Equal("READY", TimerDisplayPolicy.ForMelee(ready, true, true, false, false, "GO").Text);
    }

    [Theory]
    [InlineData(true, "GO", TimerRowTone.Completion)]
    [InlineData(false, "--", TimerRowTone.Neutral)]
    public void ForMelee_HiddenTracker_DoneOrPending(bool done, string text, TimerRowTone tone)
    {
        // A hidden tracker falls back to the done flag: done shows the ready text 'GO' as a
        // completion, and not done shows a neutral '--'.
        var row = TimerDisplayPolicy.ForMelee(Hidden, true, done, false, false, "GO");

        Assert.Equal((text, tone), (row.Text, row.Tone));
    }

    [Theory]
    [InlineData(false, false, "READY", TimerRowTone.Completion)]
    [InlineData(true, false, "--", TimerRowTone.Neutral)]
    [InlineData(false, true, "--", TimerRowTone.Neutral)]
    public void ForScanner_IdleReadsReady(bool recharging, bool cancelled, string text, TimerRowTone tone)
    {
        // An idle scanner reads READY, a null ready text falling back to the default. Recharging
        // with a hidden tracker, or a cancel, shows '--'.
        var row = TimerDisplayPolicy.ForScanner(Hidden, recharging, cancelled, false, false, null);

        Assert.Equal((text, tone), (row.Text, row.Tone));
    }

    [Fact]
    public void ForGlueGun_OnlyWhileCharging()
    {
        // The glue gun row shows only while the second argument is true, using the charge
        // formatting from TimerPolicy.
        Assert.False(TimerDisplayPolicy.ForGlueGun(null, false, true, 3, true, 1.25f).Visible);
        Assert.Equal("3x 1.2s", TimerDisplayPolicy.ForGlueGun(null, true, true, 3, true, 1.25f).Text);
    }

    [Fact]
    public void ForSentryAmmo_RatioOnly()
    {
        // The sentry row needs the ratio; a percent alone does not make it visible.
        Assert.False(TimerDisplayPolicy.ForSentryAmmo(SentryAmmoView.Deployed(null, "42%")).Visible);
        Assert.Equal("2/4", TimerDisplayPolicy.ForSentryAmmo(SentryAmmoView.Deployed("2/4", "42%")).Text);
    }
}

public class NativeRulesTests
{
    [Theory]
    [InlineData(true, 0f, 0f, true)]
    [InlineData(false, 1.99995f, 2f, true)]
    [InlineData(false, 1.9f, 2f, false)]
    [InlineData(false, 1f, 0.05f, false)]
    [InlineData(false, 0f, 2f, false)]
    public void IsChargeComplete(bool done, float elapsed, float max, bool expected)
    {
        // The charge is complete when already done, or when elapsed reaches max within a small
        // tolerance: 1.99995 of 2 counts and 1.9 does not. A max of 0.05 is refused even with
        // elapsed past it, and zero elapsed is not complete.
        Assert.Equal(expected, NativeRules.IsChargeComplete(done, elapsed, max));
    }

    [Theory]
    [InlineData(true, false, false, 0, false, 0, true)]
    [InlineData(false, false, true, 3, true, 0, false)]
    [InlineData(false, true, false, 3, true, 0, false)]
    [InlineData(false, true, true, 0, true, 0, false)]
    [InlineData(false, true, true, 3, true, 0, true)]
    [InlineData(false, true, true, 3, true, 1, false)]
    public void IsReloadComplete(bool full, bool grew, bool knownStart, int start, bool knownNow, int now, bool expected)
    {
        // A full clip completes the reload. Otherwise the clip must have grown, the start count
        // must be known and above 0, and the current count must be 0: 3 to 0 completes, while 3 to
        // 1 does not.
        Assert.Equal(expected, NativeRules.IsReloadComplete(full, grew, knownStart, start, knownNow, now));
    }

    [Theory]
    [InlineData(false, false, 5f, true)]
    [InlineData(true, false, 0f, false)]
    [InlineData(true, true, float.NaN, false)]
    [InlineData(true, true, 0f, true)]
    [InlineData(true, true, 0.1f, false)]
    public void IsScannerComplete(bool recharging, bool known, float remaining, bool expected)
    {
        // A scanner that is not recharging counts as complete. While recharging it needs a known,
        // non-NaN remaining time of 0, and 0.1 is not enough.
        Assert.Equal(expected, NativeRules.IsScannerComplete(recharging, known, remaining));
    }

    [Theory]
    [InlineData(true, false, false, 0.5f, true)]
    [InlineData(true, true, false, 0.5f, false)]
    [InlineData(true, false, true, 0.5f, false)]
    [InlineData(true, false, false, 0f, false)]
    [InlineData(false, false, false, 0.5f, false)]
    public void IsChargeInput(bool button, bool reCharging, bool firing, float pressure, bool expected)
    {
        // Charge input needs the button held, no re-charge, no firing, and a pressure above 0.
        Assert.Equal(expected, NativeRules.IsChargeInput(button, reCharging, firing, pressure));
    }

    [Theory]
    [InlineData(0.6f, 0.2f, true, 0.5f)]
    [InlineData(0.1f, 0.2f, true, 0f)]
    [InlineData(0.6f, -1f, true, 0.6f)]
    [InlineData(0.6f, 1f, false, 0f)]
    public void TryNormalizedChargePressure(float pressure, float progressToFire, bool ok, float expected)
    {
        // Pressure above the fire threshold is rescaled to 0..1, as in (0.6-0.2)/(1-0.2)=0.5, and
        // pressure below the threshold gives 0. A negative threshold leaves the pressure
        // unchanged. A threshold of 1 fails, because nothing lies above it.
        Assert.Equal(ok, NativeRules.TryNormalizedChargePressure(pressure, progressToFire, out float normalized));
        Assert.Equal(expected, normalized, 4);
    }

    [Theory]
    [InlineData(0.5f, 2f, true, 1f)]
    [InlineData(1.5f, 2f, true, 2f)]
    [InlineData(0.5f, 0f, false, 0f)]
    public void TryElapsedCharge(float pressure, float timeToMax, bool ok, float expected)
    {
        // Elapsed is pressure times time-to-max, with pressure capped at 1: 0.5x2=1, and 1.5 is
        // capped so the result is 2. A zero time-to-max fails.
        Assert.Equal(ok, NativeRules.TryElapsedCharge(pressure, timeToMax, out float elapsed));
        Assert.Equal(expected, elapsed);
    }

    [Theory]
    [InlineData(0.3f, 0.2f, true)]
    [InlineData(0.2f, 0.2f, false)]
    [InlineData(float.NaN, 0.2f, false)]
    public void IsFireThresholdPassed(float pressure, float threshold, bool expected)
    {
        // The threshold must be strictly exceeded, and NaN never passes.
        Assert.Equal(expected, NativeRules.IsFireThresholdPassed(pressure, threshold));
    }

    [Theory]
    [InlineData(true, 5u, true)]
    [InlineData(true, 0u, false)]
    [InlineData(false, 5u, false)]
    public void ShouldPostReadyCue(bool enabled, uint eventId, bool expected)
    {
        // A cue is posted only when enabled and the event id is not 0.
        Assert.Equal(expected, NativeRules.ShouldPostReadyCue(enabled, eventId));
    }
}

public class ScannerRechargeRulesTests
{
    [Theory]
    [InlineData(true, true, 10f, 8f, true, 8f)]
    [InlineData(true, false, 10f, 8f, false, 0f)]
    [InlineData(true, true, 0f, 8f, false, 0f)]
    public void TryEffectiveDuration(bool owner, bool read, float baseDuration, float effective, bool ok, float expected)
    {
        // The effective duration is used once it was read. An unread value or a base of 0 fails
        // with 0.
        Assert.Equal(ok, ScannerRechargePolicy.TryEffectiveDuration(owner, read, baseDuration, effective, out float duration));
        Assert.Equal(expected, duration);
    }

    [Theory]
    [InlineData(5f, 10f, 12f, true, 3f)]
    [InlineData(5f, 10f, 20f, true, -5f)]
    [InlineData(5f, 13f, 12f, false, 0f)]
    [InlineData(5f, -1f, 12f, false, 0f)]
    [InlineData(0f, 10f, 12f, false, 0f)]
    public void TryRemaining(float duration, float start, float now, bool ok, float expected)
    {
        // Remaining is duration minus time since start, 5-(12-10)=3, and it is not clamped, so 20
        // gives -5. A start after now, a negative start or a zero duration fails.
        Assert.Equal(ok, ScannerRechargePolicy.TryRemaining(duration, start, now, out float remaining));
        Assert.Equal(expected, remaining);
    }
}
