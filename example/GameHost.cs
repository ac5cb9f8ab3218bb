// The host's part, shared by the example and the tests: loads the plug-in as the mod loader does,
// pumps frames as the engine does, and builds and drives the game state the plug-in reads (local
// player, backpack, gear, HUD rows, map page, doors) on the stand-ins of stubs/. It sets state
// only; everything read back (label text and colour, events, voice lines) is what the plug-in did.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Gear;
using GameData;
using LevelGeneration;
using Player;
using SelroTra.EquipmentTimers;
using SNetwork;
using TMPro;
using UnityEngine;

namespace EquipmentTimers.Example;

public sealed class GameHost
{
    public const float FrameSeconds = 1f / 60f;
    public const string LabelName = "EquipmentTimersLabel";
    public const string PercentName = "EquipmentTimersSentryPercent";

    private static readonly TMP_FontAsset Font = new() { name = "HUD Font" };
    private readonly GameObject _canvas = NewRect("HUD Canvas", null, Vector2.zero, new Vector2(1920f, 1080f));

    public GameHost()
    {
        // The game's global sound entry point exists for the whole session.
        if (CellSound.Current == null) CellSound.Current = new GameObject("CellSound").AddComponent<CellSound>();
    }

    public Plugin Plugin { get; set; }
    public PlayerAgent Player { get; private set; }
    public PlayerBackpack Backpack { get; private set; }
    public PUI_Inventory Hud { get; private set; }

    /// <summary>Does what the loader does: config under root/BepInEx/config, then Plugin.Load.</summary>
    public void Load(string root)
    {
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        Plugin = new Plugin();
        Plugin.Load();
    }

    /// <summary>The local player with a backpack, melee holder, sound player and voice, registered
    /// with the GUI as the game does when it spawns.</summary>
    public PlayerAgent RegisterPlayer(int characterId = 0)
    {
        var owner = new SNet_Player();
        Player = new GameObject("Local Player").AddComponent<PlayerAgent>();
        Player.Owner = owner;
        Player.Inventory = Player.gameObject.AddComponent<PlayerInventoryBase>();
        Player.FPItemHolder = Player.gameObject.AddComponent<FirstPersonItemHolder>();
        Player.Sound = new CellSoundPlayer();
        Player.Voice = Player.gameObject.AddComponent<PlayerVoice>();
        Player.Voice.m_isSetup = true;
        Player.IsLocallyOwned = true;
        Player.CharacterID = characterId;
        Backpack = new PlayerBackpack { Owner = owner, IsLocal = true, AmmoStorage = new PlayerAmmoStorage() };
        PlayerBackpackManager.Backpacks[owner] = Backpack;
        GuiManager.RegisterLocalPlayerAgent(Player);
        return Player;
    }

    /// <summary>Puts a new item of type T in the slot of the player's backpack.</summary>
    public T Equip<T>(InventorySlot slot) where T : ItemEquippable
    {
        var item = new GameObject(typeof(T).Name).AddComponent<T>();
        item.ItemDataBlock = new ItemDataBlock { inventorySlot = slot };
        Backpack.Items[slot] = new BackpackItem { IsLoaded = true, Instance = item };
        if (item is MeleeWeaponFirstPerson melee) Player.FPItemHolder.m_meleeWeapon = melee;
        return item;
    }

    /// <summary>A 30-round weapon in the standard slot with a 2 s reload and 120 of 150 in reserve.</summary>
    public BulletWeapon EquipWeapon(int clip)
    {
        var weapon = Equip<BulletWeapon>(InventorySlot.GearStandard);
        weapon.MaxClip = weapon.ClipSize = 30;
        weapon.CurrentClip = clip;
        weapon.ClipFull = clip == 30;
        weapon.ReloadTime = 2f;
        SetPool(InventorySlot.GearStandard, 120, 150);
        return weapon;
    }

    public void SetPool(InventorySlot slot, int bullets, int cap)
    {
        Backpack.AmmoStorage.SlotAmmo[slot] = new InventorySlotAmmo { Slot = slot, BulletsInPack = bullets, BulletsMaxCap = cap };
    }

    /// <summary>The player's HUD: one row per slot with its name and ammo labels, then Setup.</summary>
    public PUI_Inventory SetupHud(params InventorySlot[] slots)
    {
        Hud = BuildInventory("HUD Inventory", Player.Owner, slots);
        GuiManager.PlayerLayer = new PlayerGuiLayer { Inventory = Hud };
        Hud.Setup();
        return Hud;
    }

    /// <summary>An inventory panel (HUD or map page) with a row per slot.</summary>
    public PUI_Inventory BuildInventory(string name, SNet_Player owner, params InventorySlot[] slots)
    {
        var panel = NewRect(name, _canvas.transform, new Vector2(400f, 300f), new Vector2(600f, 200f));
        var inventory = panel.AddComponent<PUI_Inventory>();
        inventory.m_owner = owner;
        for (var i = 0; i < slots.Length; i++)
        {
            var row = NewRect("Row " + slots[i], panel.transform, new Vector2(0f, -40f * i), new Vector2(600f, 36f))
                .AddComponent<PUI_InventoryItem>();
            row.CurrentState = ePUI_InventortyItemState.Selected;
            row.m_selected_archetypeName = NewText("Name", row.transform, 40f, slots[i].ToString().ToUpperInvariant());
            row.m_slim_archetypeName = NewText("SlimName", row.transform, 40f, slots[i].ToString());
            row.m_slim_archetypeName.gameObject.SetActive(false);
            row.m_selected_ammoTotal = NewText("AmmoTotal", row.transform, 220f, "30");
            row.m_slim_ammoTotal = NewText("SlimAmmoTotal", row.transform, 220f, "30");
            row.m_selected_ammoPack = NewText("AmmoPack", row.transform, 260f, "120");
            row.m_selected_ammoCap = NewText("AmmoCap", row.transform, 300f, "150");
            inventory.m_inventorySlots[slots[i]] = row;
        }
        return inventory;
    }

    public PUI_InventoryItem Row(InventorySlot slot) => Hud.m_inventorySlots[slot];

    /// <summary>Removes this world's HUD and player from the scene.</summary>
    public void Teardown()
    {
        UnityEngine.Object.Destroy(_canvas);
        if (Player != null) UnityEngine.Object.Destroy(Player.gameObject);
    }

    /// <summary>Places the player's sentry in the level with its ammo and cap.</summary>
    public SentryGunInstance PlaceSentry(float ammo, float cap, float costOfBullet = 1f)
    {
        var sentry = new GameObject("Sentry").AddComponent<SentryGunInstance>();
        sentry.Owner = Player;
        sentry.m_isDeployed = true;
        sentry.Ammo = ammo;
        sentry.AmmoMaxCap = cap;
        sentry.CostOfBullet = costOfBullet;
        sentry.ItemDataBlock = new ItemDataBlock { inventorySlot = InventorySlot.GearClass };
        Backpack.DeployedSlots.Add(InventorySlot.GearClass);
        return sentry;
    }

    public LG_Door_Sync NewDoor() => new GameObject("Alarm Door").AddComponent<LG_Door_Sync>();

    /// <summary>The door sync as the game drives it when a player opens an alarm door.</summary>
    public static void OpenAlarmDoor(LG_Door_Sync door, bool dropIn = false)
    {
        door.OnStateChange(new pDoorState { status = eDoorStatus.Open_LockedWithAlarm },
            new pDoorState { status = eDoorStatus.Open_PuzzleActivated }, dropIn);
    }

    /// <summary>Runs the engine for the given seconds at 60 frames a second.</summary>
    public static void Frames(float seconds)
    {
        var count = System.Math.Max(1, (int)System.Math.Round(seconds / FrameSeconds));
        for (var i = 0; i < count; i++) Time.AdvanceFrame(FrameSeconds);
    }

    /// <summary>The timer label beside the slot's name, or null when none is drawn.</summary>
    public TextMeshPro Label(InventorySlot slot) => Drawn(Row(slot).transform, LabelName);

    public string Text(InventorySlot slot) => Label(slot)?.text;

    /// <summary>A drawn (active, rendered) text object of that name under parent.</summary>
    public static TextMeshPro Drawn(Transform parent, string name)
    {
        for (var i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i).gameObject;
            var text = child.GetComponent<TextMeshPro>();
            if (child.name == name && child.activeInHierarchy && text != null && text.renderer.enabled) return text;
        }
        return null;
    }

    public static string Describe(Color c) => $"({c.r:0.00},{c.g:0.00},{c.b:0.00},{c.a:0.00})";

    private static GameObject NewRect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return go;
    }

    private static TextMeshPro NewText(string name, Transform parent, float x, string text)
    {
        var go = NewRect(name, parent, new Vector2(x, 0f), new Vector2(160f, 30f));
        var label = go.AddComponent<TextMeshPro>();
        label.font = Font;
        label.fontSize = 20f;
        label.text = text;
        label.color = new Color(0.8f, 0.85f, 0.9f, 1f);
        label.ForceMeshUpdate(true, true);
        return label;
    }
}
