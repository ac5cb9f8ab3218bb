/*
 * Decides whether an equipment slot binds to its backpack item, binds to the holder's melee item,
 * or detaches.
 */
namespace SelroTra.EquipmentTimers.Timers;

public static class SlotItemRules
{
    /// <summary>
    /// Backpack binding needs all six checks to pass. Failing that, a non-melee slot detaches and a
    /// melee slot falls back to the holder's melee item if it is alive.
    /// </summary>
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
        if (ownerAlive && tryGetSucceeded && backpackLoaded && instanceAlive && instanceIsGear && slotMatches)
        {
            return SlotItemVerdict.BindBackpack;
        }
        if (!isMeleeSlot)
        {
            return SlotItemVerdict.Detach;
        }
        return MeleeFallback(holderMeleeAlive);
    }

    private static SlotItemVerdict MeleeFallback(bool holderMeleeAlive)
        => holderMeleeAlive ? SlotItemVerdict.BindHolderMelee : SlotItemVerdict.Detach;
}
