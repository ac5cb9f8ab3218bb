/*
 * Drives the equipment timer labels frame by frame through a test world and checks the text,
 * colour and cues they produce. Each test builds a fresh world and registers a local player. It
 * equips gear into inventory slots and sets up the HUD for those slots. It then changes the gear's
 * fields between calls to GameHost.Frames and reads back each slot's label text. The cases cover a
 * reload countdown with its ready cue and empty-clip blink, a melee charge through ready and its
 * release warning, a scanner recharge scaled by an agent modifier that still cues once the HUD is
 * gone, a glue gun's held charge, and labels that follow rebuilt, removed and re-added slots, a
 * new local player and a level cleanup.
 */
using System.Collections.Generic;
using System.Linq;
using Agents;
using EquipmentTimers.Example;
using Gear;
using Player;
using SelroTra.EquipmentTimers;
using SelroTra.EquipmentTimers.Ui;
using UnityEngine;
using Xunit;

namespace EquipmentTimers.Tests;

// The timer rows beside the native equipment names.
public class HudTests
{
    /// <summary>
    /// One frame step, used where a test needs the label updated without letting a timer run down
    /// noticeably.
    /// </summary>
    private const float Frame = GameHost.FrameSeconds;
    /// <summary>
    /// The colour a label must take once its item reads READY.
    /// </summary>
    private static readonly Color ReadyGreen = new(0.42f, 0.95f, 0.35f, 1f);

    /// <summary>
    /// Compares each channel to two decimal places, because the tints are computed floats and an
    /// exact match would fail on rounding.
    /// </summary>
    private static void AssertColor(Color expected, Color actual)
    {
        Assert.Equal(expected.r, actual.r, 2);
        Assert.Equal(expected.g, actual.g, 2);
        Assert.Equal(expected.b, actual.b, 2);
        Assert.Equal(expected.a, actual.a, 2);
    }

    [Fact]
    public void ReloadCountsDownThenShowsReadyWithOneCueAndRELOADTonesWhenNotFull()
    {
        var host = World.New();
        var player = host.RegisterPlayer();
        var weapon = host.EquipWeapon(10);
        host.SetupHud(InventorySlot.GearStandard);
        GameHost.Frames(0.1f);
        Assert.Equal("RELOAD", host.Text(InventorySlot.GearStandard));
        // The idle RELOAD tint is checked against the colour computed for a clip that is a third
        // full (10 of 30).
        var tint = TimerColor.Reload(false, 10 / 30f);
        AssertColor(new Color(tint.R, tint.G, tint.B, 1f), host.Label(InventorySlot.GearStandard).color);

        weapon.IsReloading = true;
        GameHost.Frames(Frame);
        Assert.Equal("2.0s", host.Text(InventorySlot.GearStandard));
        // This is 0.95 s after the 2.0s reading, and the label must show 1.1s, so the shown tenth
        // is not cut down to 1.0s.
        GameHost.Frames(0.95f);
        Assert.Equal("1.1s", host.Text(InventorySlot.GearStandard));

        weapon.IsReloading = false;
        weapon.CurrentClip = 30;
        weapon.ClipFull = true;
        GameHost.Frames(Frame);
        Assert.Equal("READY", host.Text(InventorySlot.GearStandard));
        AssertColor(ReadyGreen, host.Label(InventorySlot.GearStandard).color);
        GameHost.Frames(1f);
        // One second after READY exactly one IMPLANTREADY event has been posted, so the ready cue
        // fires once and does not repeat while the item stays ready.
        Assert.Equal(new[] { AK.EVENTS.IMPLANTREADY }, player.Sound.Posted.Select(p => p.EventId));

        // An empty clip is red and blinks.
        weapon.CurrentClip = 0;
        weapon.ClipFull = false;
        var alphas = new HashSet<float>();
        // Sixty single frames give the blink time to show both of its levels. The set must end up
        // holding exactly 0.25 and 1, so no third alpha ever appears.
        for (var i = 0; i < 60; i++)
        {
            GameHost.Frames(Frame);
            alphas.Add(host.Label(InventorySlot.GearStandard).color.a);
        }
        Assert.Equal("RELOAD", host.Text(InventorySlot.GearStandard));
        Assert.Equal(new[] { 0.25f, 1f }, alphas.OrderBy(a => a));
    }

    [Fact]
    public void MeleeChargeShowsTimeToFullThenReadyThenTheReleaseWarning()
    {
        var host = World.New();
        var player = host.RegisterPlayer();
        var melee = host.Equip<MeleeWeaponFirstPerson>(InventorySlot.GearMelee);
        host.SetupHud(InventorySlot.GearMelee);
        GameHost.Frames(0.1f);
        // An idle melee weapon with no charge state shows no label text at all.
        Assert.Null(host.Text(InventorySlot.GearMelee));

        var charge = new MWS_ChargeUp { m_maxDamageTime = 1.5f, m_elapsed = 0.6f };
        melee.CurrentState = charge;
        GameHost.Frames(Frame);
        // The label shows the time left to full charge: 1.5 s − 0.6 s = 0.9s.
        Assert.Equal("0.9s", host.Text(InventorySlot.GearMelee));

        charge.m_elapsed = 1.5f;
        charge.m_chargeUpDone = true;
        GameHost.Frames(Frame);
        Assert.Equal("READY", host.Text(InventorySlot.GearMelee));
        // Reaching READY posts the single ready cue.
        Assert.Single(player.Sound.Posted);

        charge.m_releaseWarning = true;
        GameHost.Frames(Frame);
        Assert.Equal("!", host.Text(InventorySlot.GearMelee));

        melee.CurrentState = null;
        GameHost.Frames(Frame);
        Assert.Null(host.Text(InventorySlot.GearMelee));
        // Dropping the charge clears the label and adds no second cue.
        Assert.Single(player.Sound.Posted);
    }

    [Fact]
    public void ScannerCountsTheModifiedDurationAndItsCuePlaysWithoutTheHud()
    {
        var host = World.New();
        var player = host.RegisterPlayer();
        var scanner = host.Equip<EnemyScanner>(InventorySlot.GearClass);
        // A 0.75 scanner cooldown multiplier for this player turns the 10 s recharge into the 7.5s
        // the label shows.
        AgentModifierManager.Multipliers[(player, AgentModifier.ScannerCooldown)] = 0.75f;
        host.SetupHud(InventorySlot.GearClass);
        GameHost.Frames(0.1f);

        scanner.m_recharging = true;
        scanner.m_rechargeDuration = 10f;
        scanner.m_rechargeStartTime = Time.time;
        GameHost.Frames(Frame);
        Assert.Equal("7.5s", host.Text(InventorySlot.GearClass));

        // The HUD goes away mid-recharge; the recharge is still followed to its end.
        Object.Destroy(host.Hud.gameObject);
        GuiManager.PlayerLayer = null;
        GameHost.Frames(7.5f);
        scanner.m_recharging = false;
        GameHost.Frames(0.1f);
        // The scanner's cue is a voice line said once the recharge ends, even though no HUD exists
        // by then.
        Assert.Equal(new[] { AK.EVENTS.PLAY_CL_SCAN }, player.Voice.SaidLines);
    }

    [Fact]
    public void GlueGunShowsShotsAndChargeTimeWhileTheChargeIsHeld()
    {
        var host = World.New();
        host.RegisterPlayer();
        var gun = host.Equip<GlueGun>(InventorySlot.GearClass);
        gun.m_pressureProgressToFire = 0.2f;
        gun.TimeToMaxpressure = 2f;
        gun.ShotCount = 3;
        host.SetupHud(InventorySlot.GearClass);

        gun.m_fireButtonDown = true;
        gun.m_pressure = 0.6f;
        GameHost.Frames(0.1f);
        // "3x" is the ShotCount. The 1.2s matches the pressure 0.6 times the 2 s
        // TimeToMaxpressure.
        Assert.Equal("3x 1.2s", host.Text(InventorySlot.GearClass));
        Assert.Equal(0.5f, gun.LastShotCountPressure, 3);

        gun.m_fireButtonDown = false;
        GameHost.Frames(Frame);
        // Releasing the fire button removes the label text.
        Assert.Null(host.Text(InventorySlot.GearClass));
    }

    [Fact]
    public void HudRebuildsSlotChangesAndLevelCleanupLeaveNoStaleLabel()
    {
        var host = World.New();
        var player = host.RegisterPlayer();
        host.EquipWeapon(30);
        host.SetupHud(InventorySlot.GearStandard, InventorySlot.GearMelee);
        GameHost.Frames(0.1f);
        var oldRow = host.Row(InventorySlot.GearStandard);
        Assert.Equal("READY", host.Text(InventorySlot.GearStandard));

        // The slot's item row is replaced and the HUD resets its slots: the label follows.
        var fresh = host.BuildInventory("Rebuilt", player.Owner, InventorySlot.GearStandard).m_inventorySlots[InventorySlot.GearStandard];
        host.Hud.m_inventorySlots[InventorySlot.GearStandard] = fresh;
        Object.Destroy(oldRow.gameObject);
        host.Hud.ResetAllSlots();
        GameHost.Frames(0.1f);
        Assert.Equal("READY", host.Text(InventorySlot.GearStandard));

        // Setup without the slot drops its row and label.
        host.Hud.m_inventorySlots.Remove(InventorySlot.GearStandard);
        host.Hud.Setup();
        GameHost.Frames(0.1f);
        Assert.All(Enumerable.Range(0, fresh.transform.childCount),
            i => Assert.NotEqual(GameHost.LabelName, fresh.transform.GetChild(i).name));

        // Back in the HUD, then the slot empties while the weapon object still lives: the label goes.
        host.Hud.m_inventorySlots[InventorySlot.GearStandard] = fresh;
        host.Hud.Setup();
        GameHost.Frames(0.1f);
        Assert.Equal("READY", host.Text(InventorySlot.GearStandard));
        // The weapon object stays alive, but the backpack no longer holds it in that slot, so its
        // label must clear.
        host.Backpack.Items.Remove(InventorySlot.GearStandard);
        GameHost.Frames(0.4f);
        Assert.Null(host.Text(InventorySlot.GearStandard));

        // A new local player without a melee weapon: the old player's live, charging one is not drawn.
        var melee = host.Equip<MeleeWeaponFirstPerson>(InventorySlot.GearMelee);
        melee.CurrentState = new MWS_ChargeUp { m_maxDamageTime = 1.5f, m_elapsed = 0.4f };
        GameHost.Frames(Frame);
        // The old player's melee reads 1.5 s − 0.4 s = 1.1s before the new player is registered.
        Assert.Equal("1.1s", host.Text(InventorySlot.GearMelee));
        player = host.RegisterPlayer();
        host.EquipWeapon(30);
        GameHost.Frames(0.4f);
        // The new local player has no melee weapon, so the old player's charging one must not be
        // drawn.
        Assert.Null(host.Text(InventorySlot.GearMelee));

        // A level cleanup with the local player gone forgets the player and draws nothing.
        Assert.Equal("READY", host.Text(InventorySlot.GearStandard));
        // The local player is destroyed before the level cleanup, which must forget the player and
        // clear every label.
        Object.Destroy(player.gameObject);
        CellSound.OnLevelCleanup();
        GameHost.Frames(0.1f);
        Assert.Null(TimerController.LocalPlayer);
        Assert.Null(host.Text(InventorySlot.GearStandard));
    }
}
