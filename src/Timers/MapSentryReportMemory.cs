/*
 * Remembers the last reported status and reason, so an identical pair is reported only once. Reset
 * returns it to Unknown, so the next non-Unknown status reports again.
 */
namespace SelroTra.EquipmentTimers.Timers;

public sealed class MapSentryReportMemory
{
    public MapSentryStatus Status { get; private set; } = MapSentryStatus.Unknown;

    public string Reason { get; private set; }

    public bool TryReport(MapSentryStatus status, string reason)
    {
        if (!MapSentryAmmoPolicy.ShouldReportStatus(Status, Reason, status, reason))
            return false;
        Status = status;
        Reason = reason;
        return true;
    }

    public void Reset()
    {
        Status = MapSentryStatus.Unknown;
        Reason = null;
    }
}
