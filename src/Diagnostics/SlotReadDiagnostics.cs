/*
 * Holds one flag per slot index. ShouldReport sets the flag on its first call for a slot and
 * returns true only then, WasReported reads the flag, and Reset clears all flags so every slot may
 * report again. Describe builds the log line on its own without touching the flags.
 */
using System;

namespace SelroTra.EquipmentTimers.Diagnostics;

/// <summary>
/// Once-per-slot reporting of a native read that threw while building a timer row, so a
/// route that throws on every visit logs once instead of once per visit. This is diagnostic
/// infrastructure: it must never throw and never gate a valid row.
/// </summary>
internal sealed class SlotReadDiagnostics
{
    private readonly bool[] _reported;

    public SlotReadDiagnostics(int slotCount)
    {
        // A negative count gives an empty array, so every index is out of range and nothing is
        // ever reported.
        _reported = new bool[slotCount < 0 ? 0 : slotCount];
    }

    public int SlotCount => _reported.Length;

    /// <summary>A report line: slot, member, exception type and message.</summary>
    public static string Describe(string slot, string member, Exception? error)
    {
        string type = error == null ? "unknown" : error.GetType().Name;
        string message = error == null ? string.Empty : error.Message;
        // A null error gives the type "unknown", and an empty message ends the line with the type
        // name and a period instead of a colon.
        return "[hud] slot " + slot + " native read failed in " + member + ": " + type +
            (string.IsNullOrEmpty(message) ? "." : ": " + message);
    }

    /// <summary>True the first time a slot is reported since the last reset.</summary>
    public bool ShouldReport(int slotIndex)
    {
        // Out-of-range indices return false instead of throwing.
        if (slotIndex < 0 || slotIndex >= _reported.Length)
        {
            return false;
        }

        if (_reported[slotIndex])
        {
            return false;
        }

        _reported[slotIndex] = true;
        return true;
    }

    public bool WasReported(int slotIndex)
    {
        return slotIndex >= 0 && slotIndex < _reported.Length && _reported[slotIndex];
    }

    public void Reset()
    {
        Array.Clear(_reported, 0, _reported.Length);
    }
}
