/*
 * Builds one text line and one dedupe key from each SentryHudSnapshot. Report lets a line through
 * only when its key differs from the previous one and the budget is not spent, then hands it to
 * the injected sink. Reset re-arms the count; SetBudget changes the limit.
 */
using System;
using System.Globalization;
using System.Text;
using SelroTra.EquipmentTimers.Timers;

namespace SelroTra.EquipmentTimers.Diagnostics;

/// <summary>
/// Bounded, deduplicated narration of the native Sentry ammo HUD path. The sink is
/// injected so the policy can be tested without the game. It writes one line per
/// key change, up to the budget. The key includes scalar values, so a value change
/// inside one logical state still reports.
/// </summary>
internal sealed class SentryHudDiagnostics
{
    public const int DefaultBudget = 32;
    // Larger budget for verbose diagnostics sessions.
    public const int VerboseBudget = 128;

    private readonly Action<string> _sink;
    private int _budget;
    private int _used;
    /// <summary>
    /// Only the most recent key is kept, so suppression applies to consecutive repeats only.
    /// </summary>
    private string _lastKey;

    public SentryHudDiagnostics(Action<string> sink, int budget)
    {
        _sink = sink;
        // A zero or negative budget becomes 1.
        _budget = budget < 1 ? 1 : budget;
    }

    public int Budget => _budget;
    public int Used => _used;
    public bool Exhausted => _used >= _budget;
    public string LastKey => _lastKey;

    /// <summary>True when a write would both pass the gate and reach a sink.</summary>
    public bool HasBudget => _sink != null && _used < _budget;

    /// <summary>
    /// Sets the budget, clamped to at least one. Raising it re-opens a budget that
    /// was already exhausted.
    /// </summary>
    public void SetBudget(int budget) => _budget = budget < 1 ? 1 : budget;

    public bool ShouldReport(string key)
    {
        if (key == null || _sink == null) return false;
        // Example: keys A, A, B, A report three lines, because the second A is suppressed but A
        // after B is new.
        if (string.Equals(key, _lastKey, StringComparison.Ordinal)) return false;
        if (_used >= _budget) return false;
        // The key and the count are recorded before the sink runs, so a sink that throws still
        // uses up that slot.
        _lastKey = key;
        _used++;
        return true;
    }

    public bool Report(string key, string line)
    {
        // A null line is refused before the gate, so it neither spends budget nor changes the last
        // key.
        if (line == null || !ShouldReport(key)) return false;
        _sink.Invoke(line);
        return true;
    }

    /// <summary>
    /// Re-arms the budget and forgets the last key.
    /// </summary>
    public void Reset()
    {
        // Leaves the budget value as it is.
        _used = 0;
        _lastKey = null;
    }

    /// <summary>
    /// A human-readable state line that shows every gate.
    /// </summary>
    public static string Describe(SentryHudSnapshot snapshot)
    {
        var s = new StringBuilder(192);
        s.Append("[sentry-hud] slot=").Append(string.IsNullOrEmpty(snapshot.Slot) ? "?" : snapshot.Slot);
        s.Append(" owner=").Append(snapshot.OwnerKnown ? "ok" : "missing");
        s.Append(" deploy=").Append(snapshot.DeployGate.ToString());
        s.Append(" instance=").Append(snapshot.Deployed ? "yes" : "no");
        s.Append(" setup=").Append(snapshot.SetupKnown ? "ok" : "invalid");
        // The number is printed only when the ammo is known; otherwise the word unknown is shown.
        s.Append(" ammo=").Append(snapshot.AmmoKnown ? Number(snapshot.Ammo) : "unknown");
        s.Append(" source=").Append(snapshot.AmmoKnown ? "instance" : "none");
        s.Append(" cap=").Append(Number(snapshot.Cap));
        s.Append(" cost=").Append(Number(snapshot.Cost));
        // Reports three states: a usable anchor, no anchor although native text exists, or
        // neither.
        s.Append(" anchor=").Append(snapshot.AnchorKnown
            ? "ok"
            : (snapshot.NativeTextKnown ? "not-used" : "missing"));
        if (snapshot.AnchorKnown) s.Append('@').Append(Number(snapshot.AnchorLeft)).Append(',').Append(Number(snapshot.AnchorRight));
        s.Append(" nativeText=").Append(snapshot.NativeTextKnown ? "ok" : "missing");
        s.Append(" count=").Append(snapshot.CountKnown ? "yes" : "no");
        s.Append(" percent=").Append(snapshot.PercentKnown ? "yes" : "no");
        s.Append(" row=").Append(snapshot.RowShown ? "shown" : "hidden");
        s.Append(" badge=").Append(string.IsNullOrEmpty(snapshot.BadgeGate) ? "?" : snapshot.BadgeGate);
        if (!string.IsNullOrEmpty(snapshot.Detail)) s.Append(" detail=").Append(snapshot.Detail);
        return s.ToString();
    }

    public static string Key(SentryHudSnapshot snapshot)
    {
        // The constant only sets the builder's starting capacity; the key is not limited to it.
        var s = new StringBuilder(VerboseBudget);
        s.Append(string.IsNullOrEmpty(snapshot.Slot) ? "?" : snapshot.Slot);
        s.Append('|').Append(snapshot.OwnerKnown ? 'o' : 'O');
        // The gate is written as its number to keep the key short.
        s.Append('|').Append((int)snapshot.DeployGate);
        s.Append('|').Append(snapshot.Deployed ? 'd' : 'D');
        s.Append('|').Append(snapshot.SetupKnown ? 's' : 'S');
        s.Append('|').Append(snapshot.AmmoKnown ? 'a' : 'A');
        // Ammo and the anchor coordinates are not part of the key, so a change in only those
        // values does not produce a new line.
        s.Append('|').Append(Number(snapshot.Cap));
        s.Append('|').Append(Number(snapshot.Cost));
        s.Append('|').Append(snapshot.AnchorKnown ? 'r' : 'R');
        s.Append('|').Append(snapshot.NativeTextKnown ? 't' : 'T');
        s.Append('|').Append(snapshot.RowShown ? 'v' : 'V');
        s.Append('|').Append(snapshot.CountKnown ? 'c' : 'C');
        s.Append('|').Append(snapshot.PercentKnown ? 'p' : 'P');
        s.Append('|').Append(snapshot.BadgeGate ?? "?");
        if (!string.IsNullOrEmpty(snapshot.Detail)) s.Append('|').Append(snapshot.Detail);
        return s.ToString();
    }

    private static string Number(float value)
    {
        if (float.IsNaN(value)) return "nan";
        if (float.IsPositiveInfinity(value)) return "+inf";
        if (float.IsNegativeInfinity(value)) return "-inf";
        // Up to three decimals with no trailing zeros, and always a period separator: 12.3456
        // gives "12.346" and 100 gives "100".
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// One frame of the Sentry ammo HUD decision, captured for diagnostics.
/// </summary>
public struct SentryHudSnapshot
{
    public string Slot;
    public bool OwnerKnown;
    public SentryGate DeployGate;
    /// <summary>
    /// Free text appended to both the line and the key when present, so different details report
    /// separately.
    /// </summary>
    public string Detail;
    public bool Deployed;
    public bool SetupKnown;
    public bool AmmoKnown;
    public float Ammo;
    public float Cap;
    public float Cost;
    public bool AnchorKnown;
    public float AnchorLeft;
    public float AnchorRight;
    public bool NativeTextKnown;
    public bool RowShown;
    public bool CountKnown;
    public bool PercentKnown;
    /// <summary>
    /// Already a label string, such as one from SentryBadgeGateText.Of; null or empty shows as "?".
    /// </summary>
    public string BadgeGate;
}
