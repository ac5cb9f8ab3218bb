/*
 * Counts row builds against a limit of one per frame. Nothing resets the counter, so each new
 * frame needs a fresh default value, and IsNewFrame compares frame numbers to detect one.
 */
namespace SelroTra.EquipmentTimers.Diagnostics;

/// <summary>The one-row-build budget for one game frame.</summary>
internal struct RowAdmission
{
    public const int RowsPerFrame = 1;
    private int _used;

    public int Used => _used;

    public bool CanBuild => _used < RowsPerFrame;

    public void Consume()
    {
        _used++;
    }

    public static bool IsNewFrame(int lastFrame, int frame)
    {
        return frame != lastFrame;
    }
}
