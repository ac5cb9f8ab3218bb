/*
 * Drives a fresh world through GameHost frames and checks the sentry tool's ammo read-out in two
 * places: the HUD row of the class slot, and the ammo fields of the map page's inventory row. Each
 * check comes after a GameHost.Frames call, so the plug-in has run on the changed state before the
 * text is read. The tests switch static plug-in settings and put them back in finally blocks,
 * because World keeps one plug-in for the whole run and a leaked value would carry into later
 * tests.
 */
using CellMenu;
using EquipmentTimers.Example;
using Gear;
using Player;
using SelroTra.EquipmentTimers;
using UnityEngine;
using Xunit;

namespace EquipmentTimers.Tests;

// The sentry's ammo on the HUD row and on the map page.
public class SentryTests
{
    [Fact]
    public void SentryRowShowsThePoolWhileCarriedAndThePercentWhilePlaced()
    {
        var host = World.New();
        host.RegisterPlayer();
        // SetupHud below gets both slots; the rifle only fills the standard row, and every check
        // here reads the class row.
        host.Equip<BulletWeapon>(InventorySlot.GearStandard).MaxClip = 30;
        host.Equip<SentryGunFirstPerson>(InventorySlot.GearClass);
        // With 120 of 200 in the pool and no sentry placed, the row shows "120/200" and has no
        // percent child.
        host.SetPool(InventorySlot.GearClass, 120, 200);
        host.SetupHud(InventorySlot.GearStandard, InventorySlot.GearClass);
        GameHost.Frames(0.2f);
        var row = host.Row(InventorySlot.GearClass).transform;
        Assert.Equal("120/200", host.Text(InventorySlot.GearClass));
        Assert.Null(GameHost.Drawn(row, GameHost.PercentName));

        // A placed sentry holding 75 of 100 rounds turns the row into a percent label: 75 / 100
        // gives 75%.
        var sentry = host.PlaceSentry(75f, 100f);
        GameHost.Frames(0.2f);
        Assert.Equal("75%", GameHost.Drawn(row, GameHost.PercentName)?.text);

        // A found sentry with its own deployed flag off is not placed.
        sentry.m_isDeployed = false;
        // The label must vanish after frames pass and return once the flag is set again, so the
        // flag is read again on later frames rather than kept from the first.
        GameHost.Frames(0.2f);
        Assert.Null(GameHost.Drawn(row, GameHost.PercentName));
        sentry.m_isDeployed = true;
        GameHost.Frames(0.2f);
        Assert.Equal("75%", GameHost.Drawn(row, GameHost.PercentName)?.text);

        // ShowSentryAmmo off must remove both the pool text and the percent label; finally
        // restores the shared static value.
        Plugin.ShowSentryAmmo.Value = false;
        try
        {
            GameHost.Frames(0.1f);
            Assert.Null(host.Text(InventorySlot.GearClass));
            Assert.Null(GameHost.Drawn(row, GameHost.PercentName));
        }
        finally
        {
            Plugin.ShowSentryAmmo.Value = true;
        }
    }

    [Fact]
    public void MapPageWritesThePlacedSentrysPercentAndGivesTheFieldsBackOnClose()
    {
        var host = World.New();
        var player = host.RegisterPlayer();
        host.Equip<SentryGunFirstPerson>(InventorySlot.GearClass);
        // The inventory belongs to the player's owner and has standard and class slots; its class
        // row holds the two ammo fields the page writes.
        var inventory = host.BuildInventory("Map Inventory", player.Owner, InventorySlot.GearStandard, InventorySlot.GearClass);
        var classRow = inventory.m_inventorySlots[InventorySlot.GearClass];
        var page = new GameObject("Map Page").AddComponent<CM_PageMap>();
        page.m_inventory = new[] { inventory };
        // Current makes this the page the plug-in sees; it is cleared in finally so no later test
        // finds it.
        CM_PageMap.Current = page;
        Plugin.VerboseLog.Value = true; // room in the log budget for the status lines
        try
        {
            GameHost.Frames(0.3f);
            // With no sentry, the selected field keeps its own text, "30".
            Assert.Equal("30", classRow.m_selected_ammoTotal.text);

            var sentry = host.PlaceSentry(30f, 120f);
            GameHost.Frames(0.3f);
            // 30 of 120 ammo is 25%, and it must be written into both the selected and the slim
            // field.
            Assert.Equal("25%", classRow.m_selected_ammoTotal.text);
            Assert.Equal("25%", classRow.m_slim_ammoTotal.text);

            // Picking the sentry up gives the fields back their own text.
            Object.Destroy(sentry.gameObject);
            GameHost.Frames(0.3f);
            Assert.Equal("30", classRow.m_selected_ammoTotal.text);

            host.PlaceSentry(60f, 120f);
            GameHost.Frames(0.3f);
            // A new sentry with 60 of 120 gives 50%.
            Assert.Equal("50%", classRow.m_slim_ammoTotal.text);
            // Hiding the page, with the sentry still placed, must hand both fields back their
            // "30".
            page.gameObject.SetActive(false);
            GameHost.Frames(0.1f);
            Assert.Equal("30", classRow.m_selected_ammoTotal.text);
            Assert.Equal("30", classRow.m_slim_ammoTotal.text);
            // The verbose status line for inventory 0 must appear, which the raised log budget
            // leaves room for.
            Assert.Contains(host.Plugin.Log.Lines, line => line.Contains("[map-sentry] inventory=0"));
        }
        finally
        {
            CM_PageMap.Current = null;
            Plugin.VerboseLog.Value = false;
        }
    }
}
