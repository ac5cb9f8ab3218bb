/*
 * A Harmony postfix on the map page's OnDisable lets the sentry ammo overlay know that the page
 * was closed.
 */
using CellMenu;
using HarmonyLib;
using SelroTra.EquipmentTimers.Ui;

namespace SelroTra.EquipmentTimers.Patches;

[HarmonyPatch(typeof(CM_PageMap), nameof(CM_PageMap.OnDisable))]
internal static class MapPageDisabledPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        MapSentryAmmoOverlay.NotifyPageDisabled();
    }
}
