namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Cross-kind contract: which kinds carry a temporal tracker, which are readouts, and which ready cue each
/// kind plays.
/// </summary>
public static class TimerKindRules
{
	/// <summary>
	/// True for kinds that own a temporal tracker: reload, scanner recharge, melee charge.
	/// </summary>
	public static bool HasTracker(TimerKind kind) => kind switch
	{
		TimerKind.Reload or TimerKind.ScannerRecharge or TimerKind.MeleeCharge => true,
		_ => false,
	};

	/// <summary>
	/// True for kinds that display a current readout rather than a countdown: sentry ammo and magazine-width charge.
	/// </summary>
	public static bool IsReadout(TimerKind kind) =>
		kind is TimerKind.SentryAmmo or TimerKind.MagazineWidthCharge;

	/// <summary>
	/// Name of the ready cue a kind's completion selects; null for kinds without a cue.
	/// </summary>
	public static string CueName(TimerKind kind) => kind switch
	{
		TimerKind.Reload => "weapon",
		TimerKind.ScannerRecharge => "scanner",
		TimerKind.MeleeCharge => "melee",
		_ => null,
	};

	/// <summary>True for every kind that has a <see cref="CueName"/>.</summary>
	public static bool CanPlayReadyCue(TimerKind kind) => CueName(kind) is not null;

	/// <summary>
	/// True for <see cref="TimerKind.SentryAmmo"/>, whose ammo comes from class ammo data.
	/// </summary>
	public static bool UsesClassAmmo(TimerKind kind) => kind == TimerKind.SentryAmmo;
}
