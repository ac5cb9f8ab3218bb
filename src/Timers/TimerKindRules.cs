/*
 * Classifies timer kinds. Reload, scanner recharge and melee charge are tracked countdowns that
 * each have a ready cue name, and the glue gun charge is a plain readout.
 */
namespace SelroTra.EquipmentTimers.Timers;

public static class TimerKindRules
{
    public static bool HasTracker(TimerKind kind)
        => kind is TimerKind.Reload or TimerKind.ScannerRecharge or TimerKind.MeleeCharge;

    public static bool IsReadout(TimerKind kind) => kind == TimerKind.GlueGunCharge;

    public static string? CueName(TimerKind kind) => kind switch
    {
        TimerKind.Reload => "weapon",
        TimerKind.ScannerRecharge => "scanner",
        TimerKind.MeleeCharge => "melee",
        _ => null
    };

    /// <summary>
    /// Only kinds with a cue name can play a ready cue, so the glue gun never does.
    /// </summary>
    public static bool CanPlayReadyCue(TimerKind kind) => CueName(kind) is not null;
}
