namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Observed sentry ammo readout: an optional clip/cap ratio and an optional percent. Hidden when neither is known.
/// </summary>
public readonly struct SentryAmmoView
{
	private SentryAmmoView(SentryAmmoMode mode, bool ratioKnown, string ratio, bool percentKnown, string percent,
		string instanceCount = null)
	{
		InstanceCountKnown = instanceCount != null;
		InstanceCountText = instanceCount;
		Mode = mode;
		RatioKnown = ratioKnown;
		RatioText = ratio;
		PercentKnown = percentKnown;
		PercentText = percent;
	}

	public SentryAmmoMode Mode { get; }

	public bool RatioKnown { get; }

	public string RatioText { get; }

	public bool PercentKnown { get; }

	public string PercentText { get; }

	/// <summary>
	/// The placed sentry's own ammo in rounds, <c>rounds/capRounds</c>, when its cost per bullet is known.
	/// </summary>
	public bool InstanceCountKnown { get; }

	public string InstanceCountText { get; }

	public bool Visible => RatioKnown || PercentKnown;

	/// <summary>
	/// The default struct has Mode at its zero value, RatioKnown and PercentKnown false and null
	/// texts, so Visible is false.
	/// </summary>
	public static SentryAmmoView Hidden => default;

	public static SentryAmmoView Carried(string ratio) =>
		new(SentryAmmoMode.Carried, true, ratio, false, null);

	/// <summary>
	/// A null ratio or percent marks that part unknown; both null produces an invisible view.
	/// </summary>
	public static SentryAmmoView Deployed(string ratio, string percent, string instanceCount = null) =>
		new(SentryAmmoMode.Deployed, ratio != null, ratio, percent != null, percent, instanceCount);
}
