/*
 * Declarative Harmony postfixes that forward four game lifecycle points to TimerController:
 * registering the local player agent, setting up the inventory HUD, resetting its slots, and level
 * cleanup.
 */
using HarmonyLib;
using Player;
using System;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Patches;

[HarmonyPatch(typeof(GuiManager), nameof(GuiManager.RegisterLocalPlayerAgent), new Type[] { typeof(PlayerAgent) })]
internal static class LocalPlayerRegisteredPatch
{
    [HarmonyPostfix]
    private static void Postfix(PlayerAgent player)
    {
        // The registered agent is handed on as-is and becomes the player whose equipment is
        // sampled.
        Ui.TimerController.AttachLocalPlayer(player);
    }
}

[HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.Setup), new Type[] { })]
internal static class InventorySetupPatch
{
    [HarmonyPostfix]
    private static void Postfix(PUI_Inventory __instance)
    {
        // Setup and ResetAllSlots both report through NotifyHudRebuilt with the inventory
        // instance, so either path gets the same handling.
        Ui.TimerController.NotifyHudRebuilt(__instance);
    }
}

[HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.ResetAllSlots), new Type[] { })]
internal static class InventoryResetPatch
{
    [HarmonyPostfix]
    private static void Postfix(PUI_Inventory __instance)
    {
        Ui.TimerController.NotifyHudRebuilt(__instance);
    }
}

[HarmonyPatch(typeof(CellSound), nameof(CellSound.OnLevelCleanup), new Type[] { })]
internal static class LevelCleanupPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // Level cleanup is taken from CellSound.OnLevelCleanup; the postfix needs no arguments
        // from it.
        Ui.TimerController.NotifyLevelCleanup();
    }
}
