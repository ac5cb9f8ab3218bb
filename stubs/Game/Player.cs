// Stand-in for the game's Player types (not the real assembly): plain data holders the host sets.
// Backpack lookups read the host's dictionaries; PlayerVoice.SayLine and PlayerVoiceManager.WantToSay
// record what they were asked so the host can print and assert it. Nothing speaks.
using System.Collections.Generic;
using Agents;
using Gear;
using SNetwork;
using UnityEngine;

namespace Player
{
    public enum InventorySlot
    {
        None = 0,
        GearStandard = 1,
        GearSpecial = 2,
        GearMelee = 3,
        GearClass = 4,
    }

    public class PlayerAgent : Agent
    {
        public SNet_Player Owner { get; set; }
        public PlayerInventoryBase Inventory { get; set; }
        public FirstPersonItemHolder FPItemHolder { get; set; }
        public CellSoundPlayer Sound { get; set; }
        public PlayerVoice Voice { get; set; }
        public bool IsLocallyOwned { get; set; }
        public int CharacterID { get; set; }
    }

    public class FirstPersonItemHolder : MonoBehaviour
    {
        public MeleeWeaponFirstPerson m_meleeWeapon;
    }

    public class PlayerVoice : MonoBehaviour
    {
        public bool m_isSetup;

        // Recording: every line id passed to SayLine, in order.
        public readonly List<uint> SaidLines = new();

        public void SayLine(uint lineId, uint startTick, int priority, int variation, int flags)
        {
            SaidLines.Add(lineId);
        }
    }

    public static class PlayerVoiceManager
    {
        // Recording: every (character, event) passed to WantToSay, in order.
        public static readonly List<(int CharacterID, uint EventId)> Wanted = new();

        public static void WantToSay(int characterID, uint eventId)
        {
            Wanted.Add((characterID, eventId));
        }
    }

    public class BackpackItem
    {
        public bool IsLoaded { get; set; }
        public Item Instance { get; set; }
    }

    public class InventorySlotAmmo
    {
        public InventorySlot Slot { get; set; }
        public int BulletsInPack { get; set; }
        public int BulletsMaxCap { get; set; }
    }

    public class PlayerAmmoStorage
    {
        // Host-facing: what GetInventorySlotAmmo returns per slot.
        public readonly Dictionary<InventorySlot, InventorySlotAmmo> SlotAmmo = new();

        public InventorySlotAmmo GetInventorySlotAmmo(InventorySlot slot)
            => SlotAmmo.TryGetValue(slot, out InventorySlotAmmo ammo) ? ammo : null;
    }

    public class PlayerBackpack
    {
        public SNet_Player Owner { get; set; }
        public bool IsLocal { get; set; }
        public PlayerAmmoStorage AmmoStorage { get; set; }

        // Host-facing: the items per slot and the slots whose item is deployed.
        public readonly Dictionary<InventorySlot, BackpackItem> Items = new();
        public readonly HashSet<InventorySlot> DeployedSlots = new();

        public bool IsDeployed(InventorySlot slot) => DeployedSlots.Contains(slot);

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item)
            => Items.TryGetValue(slot, out item);
    }

    public static class PlayerBackpackManager
    {
        // Host-facing: the backpack of each session player.
        public static readonly Dictionary<SNet_Player, PlayerBackpack> Backpacks = new();

        public static bool TryGetBackpack(SNet_Player player, out PlayerBackpack backpack)
        {
            backpack = null;
            return player is not null && Backpacks.TryGetValue(player, out backpack);
        }

        public static bool TryGetItem(SNet_Player player, InventorySlot slot, out BackpackItem item)
        {
            item = null;
            return TryGetBackpack(player, out PlayerBackpack backpack) && backpack is not null
                && backpack.TryGetBackpackItem(slot, out item);
        }
    }
}
