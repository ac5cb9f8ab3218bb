using System;
using System.Runtime.CompilerServices;
using Player;
using HarmonyLib;
using SelroTra.EquipmentTimers.Ui;

namespace SelroTra.EquipmentTimers.Patches;

/// <summary>
/// Attaches the timer HUD when the local player agent is registered with the GUI.
/// </summary>
[HarmonyPatch(typeof(GuiManager), nameof(GuiManager.RegisterLocalPlayerAgent), new[] { typeof(PlayerAgent) })]
internal static class LocalPlayerRegisteredPatch
{
	// Runs after the game's own registration so the player agent is already set up.
	[HarmonyPostfix]
	private static void Postfix(PlayerAgent player)
	{
		TimerController.AttachLocalPlayer(player);
	}
}

/// <summary>
/// Notifies the timer controller after the inventory HUD has been set up.
/// </summary>
[HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.Setup), new Type[] { })]
internal static class InventorySetupPatch
{
	[HarmonyPostfix]
	private static void Postfix(PUI_Inventory __instance)
	{
		// Setup and ResetAllSlots both rebuild slot text, so both notify the controller to
		// reattach.
		TimerController.NotifyHudRebuilt(__instance);
	}
}

/// <summary>
/// Notifies the timer controller after the inventory HUD has reset all of its slots.
/// </summary>
[HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.ResetAllSlots), new Type[] { })]
internal static class InventoryResetPatch
{
	[HarmonyPostfix]
	private static void Postfix(PUI_Inventory __instance)
	{
		TimerController.NotifyHudRebuilt(__instance);
	}
}

/// <summary>
/// Notifies the timer controller when the level is cleaned up.
/// </summary>
[HarmonyPatch(typeof(CellSound), nameof(CellSound.OnLevelCleanup), new Type[] { })]
internal static class LevelCleanupPatch
{
	[HarmonyPostfix]
	private static void Postfix()
	{
		// Level cleanup clears timer state so none carries into the next level.
		TimerController.NotifyLevelCleanup();
	}
}
