namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Pure attach-verdict rule. The caller performs all game access; this rule only receives the already-read
/// results and decides how the slot is bound.
/// </summary>
public static class SlotItemRules
{
	public static SlotItemVerdict Decide(
		bool isMeleeSlot,
		bool ownerAlive,
		bool tryGetSucceeded,
		bool backpackLoaded,
		bool instanceAlive,
		bool instanceIsGear,
		bool slotMatches,
		bool holderMeleeAlive)
	{
		// The backpack route wins only when every check passes; any single failure drops to the
		// melee fallback or detach.
		if (ownerAlive && tryGetSucceeded && backpackLoaded && instanceAlive && instanceIsGear && slotMatches)
		{
			return SlotItemVerdict.BindBackpack;
		}

		// Only the melee slot has a fallback when the backpack route does not resolve.
		if (!isMeleeSlot)
		{
			return SlotItemVerdict.Detach;
		}

		return MeleeFallback(holderMeleeAlive);
	}

	/// <summary>
	/// Melee fallback: bind the holder's melee item when it is alive, otherwise detach.
	/// </summary>
	private static SlotItemVerdict MeleeFallback(bool holderMeleeAlive) =>
		holderMeleeAlive ? SlotItemVerdict.BindHolderMelee : SlotItemVerdict.Detach;
}
