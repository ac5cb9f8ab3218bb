/*
 * Remembers the last row count and reason and returns true only when either one differs, storing
 * the new pair. Reasons are compared ordinally, and two null reasons are equal.
 */
using System;

namespace SelroTra.EquipmentTimers.Diagnostics;

/// <summary>
/// Deduplicates a state line that is updated every visit: it logs again only when the
/// observable (row count or failure reason) changes. Row counts only, never names or
/// addresses.
/// </summary>
internal sealed class RepeatGate
{
    /// <summary>
    /// Starting the count at int.MinValue makes the first call log for any real count.
    /// </summary>
    private int _rows = int.MinValue;
    private string? _reason;

    public bool ShouldLog(int rows, string? reason)
    {
        if (_rows == rows && string.Equals(_reason, reason, StringComparison.Ordinal))
        {
            return false;
        }

        _rows = rows;
        _reason = reason;
        return true;
    }

    public void Reset()
    {
        _rows = int.MinValue;
        _reason = null;
    }
}
