/*
 * Turns a stream of TimerSample readings for one timer kind into row views. It tracks a session
 * from activation to end, counts down while active, and hides a countdown stuck at zero past the
 * grace time. When a session ends it decides whether READY is earned, and holds READY for a set
 * time before hiding it. READY is shown only for sessions whose start was watched and which
 * finished properly. Cancelled, unwatched, incomplete or superseded sessions add to
 * SuppressedCompletions instead. Samples must arrive in time order, and Reset returns the tracker
 * to its never-sampled state.
 */
using System;

namespace SelroTra.EquipmentTimers.Timers;

public sealed class TimerTracker
{
    private readonly TimerKind _kind;
    private TimerPolicy _policy;
    /// <summary>
    /// _inSession is true while a countdown session is open. _watchedStart records whether that
    /// session began after an earlier sample was seen. _lastActive is the previous sample's Active
    /// flag.
    /// </summary>
    private bool _hasSample, _inSession, _watchedStart, _lastActive;
    /// <summary>
    /// Scanner latches: expiry is allowed only after a positive remaining time was seen in the
    /// current recharge, and once set it stays set until the recharge ends or restarts.
    /// </summary>
    private bool _scannerClockSawPositiveRemaining, _scannerClockExpired;
    private float _scannerRechargeStartTime;
    private bool _scannerRechargeStartTimeKnown;
    private bool _meleeDoneFired;
    private int _lastClip;
    private bool _clipProgressed;
    private bool _reserveKnownAtStart;
    private int _reserveAtStart;
    /// <summary>
    /// _lastNow of 0 means there is no previous time yet, so the first frame adds no overrun.
    /// </summary>
    private float _lastNow, _overrunSeconds;
    private bool _overrunHidden;

    private bool _ready;
    private float _readyUntil;

    public TimerTracker(TimerKind kind, TimerPolicy policy)
    {
        _kind = kind; _policy = policy ?? TimerPolicy.Default();
    }

    public TimerKind Kind => _kind;

    public TimerPolicy Policy
    {
        get => _policy;
        // A null policy is ignored, so a policy is always present.
        set { if (value != null) { _policy = value; } }
    }

    public int Completions { get; private set; }

    public int SuppressedCompletions { get; private set; }

    public bool ReadyActive => _ready;

    public bool ScannerComplete { get; private set; }

    public bool OverrunHidden => _overrunHidden;

    public void Reset()
    {
        _hasSample = false;
        _inSession = false;
        _watchedStart = false;
        _lastActive = false;
        _scannerClockSawPositiveRemaining = false;
        _scannerClockExpired = false;
        _scannerRechargeStartTime = 0f;
        _scannerRechargeStartTimeKnown = false;
        ScannerComplete = false;
        _meleeDoneFired = false;
        _lastClip = 0;
        _clipProgressed = false;
        _reserveKnownAtStart = false;
        _reserveAtStart = 0;
        _lastNow = 0f;
        _overrunSeconds = 0f;
        _overrunHidden = false;
        _ready = false;
        _readyUntil = 0f;
    }

    public TimerRowView Observe(in TimerSample sample)
    {
        // Scanner state unknown and not cancelled: hold only an existing READY row.
        if (_kind == TimerKind.ScannerRecharge && !sample.ScannerStateKnown && !sample.Cancelled)
        {
            var nowFinite = !float.IsNaN(sample.Now) && !float.IsInfinity(sample.Now);
            if (_ready && (!nowFinite || sample.Now < _readyUntil))
            {
                return TimerRowView.Completed(_policy.ReadyText);
            }
            _ready = false;
            return TimerRowView.Hidden;
        }

        var first = !_hasSample;
        _hasSample = true;
        var now = sample.Now;
        // The frame delta is capped at 0.5 seconds, so a stall between samples adds at most 0.5 to
        // the overrun. For example, going from 10.0 to 11.2 adds 0.5.
        var delta = _lastNow > 0f ? TimerPolicy.Clamp(now - _lastNow, 0f, 0.5f) : 0f;
        if (first)
        {
            delta = 0f;
        }
        _lastNow = now;

        var wasActive = _lastActive;
        var startedNow = sample.Active && !wasActive;
        // A new epoch needs a live positive remaining time and a known start time later than the
        // recorded one. Without a recorded start there is never a new epoch.
        var scannerNewEpoch = _kind == TimerKind.ScannerRecharge
            && sample.Active
            && sample.RemainingKnown
            && sample.Remaining > 0f
            && !float.IsNaN(sample.Remaining)
            && !float.IsInfinity(sample.Remaining)
            && sample.ScannerStartTimeKnown
            && _scannerRechargeStartTimeKnown
            && sample.ScannerStartTime > _scannerRechargeStartTime;
        var scannerDone = false;
        if (_kind == TimerKind.ScannerRecharge)
        {
            if (!sample.Active)
            {
                _scannerClockSawPositiveRemaining = false;
                _scannerClockExpired = false;
                _scannerRechargeStartTime = 0f;
                _scannerRechargeStartTimeKnown = false;
            }
            else
            {
                // A newer RechargeStartTime means the clock restarted while this tracker was still
                // counting. Close the old epoch before the new epoch begins.
                if (scannerNewEpoch && _inSession)
                {
                    _inSession = false;
                    SuppressedCompletions++;
                    _overrunSeconds = 0f;
                    _overrunHidden = false;
                }

                // The recorded start time is also cleared here, so the start time in this same
                // sample becomes the new epoch's reference just below.
                if (startedNow || scannerNewEpoch)
                {
                    // A new recharge starts with a clean clock latch.
                    _scannerClockSawPositiveRemaining = false;
                    _scannerClockExpired = false;
                    _scannerRechargeStartTime = 0f;
                    _scannerRechargeStartTimeKnown = false;
                }
                // The start time is recorded only once per epoch. Later samples compare against it
                // to detect a restart.
                if (sample.ScannerStartTimeKnown && !_scannerRechargeStartTimeKnown)
                {
                    _scannerRechargeStartTime = sample.ScannerStartTime;
                    _scannerRechargeStartTimeKnown = true;
                }
                if (sample.RemainingKnown
                    && sample.Remaining > 0f
                    && !float.IsNaN(sample.Remaining)
                    && !float.IsInfinity(sample.Remaining))
                {
                    _scannerClockSawPositiveRemaining = true;
                    _overrunSeconds = 0f;
                    _overrunHidden = false;
                }
                // Requiring a positive remaining time first keeps a stale zero seen right at
                // activation from completing the recharge at once.
                if (_scannerClockSawPositiveRemaining
                    && NativeRules.IsScannerComplete(
                        sample.Active,
                        sample.RemainingKnown,
                        sample.Remaining))
                {
                    _scannerClockExpired = true;
                }
            }
            // The scanner counts as done when inactive or when its clock has expired. An expired
            // clock makes stillActive false even though the native flag is still on.
            scannerDone = !sample.Active || _scannerClockExpired;
            ScannerComplete = scannerDone;
        }

        var stillActive = sample.Active && !scannerDone;
        _lastActive = sample.Active;

        // Hard cancel is terminal: no READY for the cancelled charge.
        if (sample.Cancelled)
        {
            // A cancel mid-session counts as a suppressed completion and wipes the scanner latches
            // along with any held READY.
            if (_inSession)
            {
                _inSession = false;
                SuppressedCompletions++;
            }
            _ready = false;
            _overrunHidden = false;
            _scannerClockSawPositiveRemaining = false;
            _scannerClockExpired = false;
            _scannerRechargeStartTime = 0f;
            _scannerRechargeStartTimeKnown = false;
            ScannerComplete = false;
            return TimerRowView.Hidden;
        }

        // A fresh activation or a newer scanner recharge epoch may clear a held READY row.
        var readyMayClear = stillActive && !_inSession && (!wasActive || scannerNewEpoch);
        if (_ready)
        {
            if (readyMayClear)
            {
                _ready = false;
            }
            else if (now < _readyUntil)
            {
                return TimerRowView.Completed(_policy.ReadyText);
            }
            else
            {
                _ready = false;
                return TimerRowView.Hidden;
            }
        }

        // Melee completes on the native done flag, once per session. Its session never completes
        // through the session-end switch below.
        if (_kind == TimerKind.MeleeCharge && sample.Done && _inSession && !_meleeDoneFired)
        {
            _meleeDoneFired = true;
            _inSession = false;
            _overrunHidden = false;
            return Complete(now, _watchedStart);
        }

        if (stillActive)
        {
            if (!_inSession)
            {
                _inSession = true;
                // The very first sample is never counted as a watched start, so a timer already
                // running when tracking begins ends without READY.
                _watchedStart = !first && (!wasActive || scannerNewEpoch);
                _lastClip = sample.Clip;
                _clipProgressed = false;
                _reserveKnownAtStart = sample.ReserveKnown;
                _reserveAtStart = sample.Reserve;
                _meleeDoneFired = false;
                _overrunSeconds = 0f;
                _overrunHidden = false;
            }
            else if (sample.Clip > _lastClip)
            {
                // A rise in clip count marks reload progress and lifts an overrun hide, so the
                // countdown returns for the next round.
                _lastClip = sample.Clip; _clipProgressed = true; _overrunSeconds = 0f; _overrunHidden = false;
            }
            // A scanner countdown with an unknown remaining time hides and restarts the overrun
            // count, instead of showing a stale value.
            if (_kind == TimerKind.ScannerRecharge && !sample.RemainingKnown)
            {
                _overrunSeconds = 0f;
                _overrunHidden = false;
                return TimerRowView.Hidden;
            }
            // Once hidden for overrun, the row stays hidden until a clip rise, a positive scanner
            // reading or a new session resets the flag.
            if (_overrunHidden)
            {
                return TimerRowView.Hidden;
            }
            if (sample.Remaining > 0f)
            {
                _overrunSeconds = 0f;
            }
            else
            {
                // Time spent at zero or below builds up. With the default 2.5s grace, the row
                // reads 0.0s until the sum passes 2.5 and then hides.
                _overrunSeconds += delta;
                if (_overrunSeconds > _policy.OverrunGraceSeconds)
                {
                    _overrunHidden = true;
                    return TimerRowView.Hidden;
                }
            }
            return TimerRowView.Countdown(
                _policy.FormatCountdown(sample.Remaining, sample.Approximate));
        }

        if (_inSession)
        {
            // Reload completion follows the native reload rule. The scanner uses the clock state
            // worked out above. Melee falls to false here because it completes only through the
            // done check earlier.
            var completed = _kind switch
            {
                TimerKind.Reload => NativeRules.IsReloadComplete(
                    sample.ClipFull,
                    _clipProgressed,
                    _reserveKnownAtStart,
                    _reserveAtStart,
                    sample.ReserveKnown,
                    sample.Reserve),
                TimerKind.ScannerRecharge => scannerDone,
                _ => false
            };
            _inSession = false;
            _overrunHidden = false;
            if (completed)
            {
                return Complete(now, _watchedStart);
            }
            SuppressedCompletions++;
            return TimerRowView.Hidden;
        }

        return TimerRowView.Hidden;
    }

    /// <summary>
    /// An unwatched completion counts as suppressed and shows nothing. A watched one adds to
    /// Completions and holds READY for at least 0.05s, for example until 20.6 from now 20 with a
    /// 0.6s hold.
    /// </summary>
    private TimerRowView Complete(float now, bool watched)
    {
        _ready = false;
        if (!watched)
        {
            SuppressedCompletions++;
            return TimerRowView.Hidden;
        }
        Completions++;
        _ready = true;
        _readyUntil = now + Math.Max(0.05f, _policy.ReadyHoldSeconds);
        return TimerRowView.Completed(_policy.ReadyText);
    }
}
