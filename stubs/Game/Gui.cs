// Stand-in for the game's global-namespace HUD types (not the real assembly): GuiManager, the player
// GUI layer, the inventory HUD (PUI_Inventory) and its slot rows (PUI_InventoryItem). Plain holders
// the host fills in; the hooked methods do nothing. No layout or text is produced here.
using System.Runtime.CompilerServices;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;

public class GuiManager
{
    public static PlayerGuiLayer PlayerLayer { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterLocalPlayerAgent(PlayerAgent player)
    {
    }
}

public class PlayerGuiLayer
{
    public PUI_Inventory Inventory { get; set; }
}

public enum ePUI_InventortyItemState
{
    Empty = 0,
    Selected = 1,
    Deselected = 2,
    Slim = 3,
}

public class PUI_Inventory : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.Dictionary<InventorySlot, PUI_InventoryItem> m_inventorySlots = new();
    public SNet_Player m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllSlots()
    {
    }
}

public class PUI_InventoryItem : MonoBehaviour
{
    public ePUI_InventortyItemState CurrentState { get; set; }

    public TextMeshPro m_selected_archetypeName;
    public TextMeshPro m_slim_archetypeName;
    public TextMeshPro m_selected_ammoTotal;
    public TextMeshPro m_slim_ammoTotal;
    public TextMeshPro m_selected_ammoPack;
    public TextMeshPro m_selected_ammoCap;
}
