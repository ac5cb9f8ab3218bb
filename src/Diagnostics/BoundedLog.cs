/*
 * Wraps two optional log sinks with separate counters. Info lines stop after an adjustable budget
 * that is never below four, and warnings stop after a fixed eight. Lines past either limit only
 * raise the shared dropped count. The first info line past the budget emits one notice through the
 * info sink. Nothing here resets the counters.
 */
using System;

namespace SelroTra.EquipmentTimers.Diagnostics;

/// <summary>
/// Caps the number of log lines for a session so a stuck native edge can never turn into a
/// flood. Info and Warn own their totals independently: a full detail budget must never
/// silence the warnings.
/// </summary>
public sealed class BoundedLog
{
    public const int MinimumBudget = 4;
    public const int WarnCap = 8;

    private readonly Action<string>? _info;
    private readonly Action<string>? _warn;
    private int _budget;
    private int _infoUsed;
    private int _warnUsed;
    private int _suppressed;
    private bool _suppressionReported;

    public BoundedLog(Action<string>? info, Action<string>? warn, int budget)
    {
        _info = info;
        _warn = warn;
        _budget = budget < MinimumBudget ? MinimumBudget : budget;
    }

    public int Budget => _budget;

    public int InfoCount => _infoUsed;

    public int WarnCount => _warnUsed;

    public int DroppedCount => _suppressed;

    public bool HasInfoBudget => _info != null && _infoUsed < _budget;

    public bool HasWarnBudget => _warn != null && _warnUsed < WarnCap;

    /// <summary>
    /// Lowering the budget below the lines already used stops further info at once. Raising it
    /// admits more lines, and the one-time notice is still not repeated.
    /// </summary>
    public void SetBudget(int budget)
    {
        _budget = budget < MinimumBudget ? MinimumBudget : budget;
    }

    public void Info(string? message)
    {
        if (_info == null || message == null)
        {
            return;
        }

        if (_infoUsed < _budget)
        {
            _infoUsed++;
            _info(message);
        }
        else
        {
            _suppressed++;
            if (!_suppressionReported)
            {
                _suppressionReported = true;
                // The notice itself is not counted against the budget.
                _info("[log] budget of " + _budget + " lines reached; further detail is suppressed.");
            }
        }
    }

    /// <summary>
    /// Builds a verbose message only when the budget would admit it, so callers do not pay
    /// for formatting while the budget is exhausted.
    /// </summary>
    public void Info(Func<string>? factory)
    {
        if (factory == null || !HasInfoBudget)
        {
            if (factory != null && _info != null)
            {
                // Count the skipped line, and send the one-time notice, without formatting it.
                Info(string.Empty);
            }

            return;
        }

        Info(factory());
    }

    public void Warn(string? message)
    {
        if (_warn == null || message == null)
        {
            return;
        }

        // Dropped warnings are added to the same dropped total as info lines, but they produce no
        // notice.
        if (_warnUsed >= WarnCap)
        {
            _suppressed++;
            return;
        }

        _warnUsed++;
        _warn(message);
    }
}
