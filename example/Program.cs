// The example: starts the plug-in as the mod loader would and plays a few seconds of the game on
// the stand-ins: a reload, a melee charge, a scanner recharge and an alarm door. Every quarter
// second it prints the timer labels as the plug-in drew them and what the game was asked to play.
// Usage: dotnet run --project example [folder]   (default: a fresh temporary folder)
using System;
using System.IO;
using System.Linq;
using Agents;
using Gear;
using Player;
using SelroTra.EquipmentTimers;
using UnityEngine;

namespace EquipmentTimers.Example;

public static class Program
{
    private static readonly InventorySlot[] Slots = { InventorySlot.GearStandard, InventorySlot.GearClass, InventorySlot.GearMelee };

    public static void Main(string[] args)
    {
        // With no argument the config goes under a new GUID-named temporary folder, so each run
        // starts from a folder no earlier run used.
        var root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "equipment-timers-" + Guid.NewGuid().ToString("N"));
        var host = new GameHost();
        host.Load(root);
        Console.WriteLine("[host] config file: " + host.Plugin.Config.ConfigFilePath);

        var player = host.RegisterPlayer();
        var weapon = host.EquipWeapon(30);
        var melee = host.Equip<MeleeWeaponFirstPerson>(InventorySlot.GearMelee);
        var scanner = host.Equip<EnemyScanner>(InventorySlot.GearClass);
        AgentModifierManager.Multipliers[(player, AgentModifier.ScannerCooldown)] = 0.75f;
        host.SetupHud(Slots);
        var door = host.NewDoor();

        MWS_ChargeUp charge = null;
        var heard = new int[5];
        // 60 × 9 = 540 frames, nine seconds of game time at the host's frame length.
        for (var frame = 1; frame <= 60 * 9; frame++)
        {
            var t = frame * GameHost.FrameSeconds;
            // The game's side: what the player does at each moment.
            if (Near(t, 0.5f)) { weapon.CurrentClip = 8; weapon.ClipFull = false; }
            if (Near(t, 1.0f)) { weapon.CurrentClip = 0; }
            if (Near(t, 1.5f)) weapon.IsReloading = true;
            if (Near(t, 3.5f)) { weapon.IsReloading = false; weapon.CurrentClip = 30; weapon.ClipFull = true; }
            // The chained assignment gives the melee weapon its charge state and keeps the same
            // object in charge, so the block below can advance it.
            if (Near(t, 4.0f)) melee.CurrentState = charge = new MWS_ChargeUp { m_maxDamageTime = 1.5f };
            // Elapsed grows one frame at a time, so charge-up completes after 1.5 s (near t 5.5)
            // and the release warning turns on after 1.9 s (near t 5.9), just before the state is
            // cleared at 6.
            if (charge != null && t < 6f)
            {
                charge.m_elapsed += GameHost.FrameSeconds;
                charge.m_chargeUpDone = charge.m_elapsed >= charge.m_maxDamageTime;
                charge.m_releaseWarning = charge.m_elapsed >= 1.9f;
            }
            if (Near(t, 6.0f)) melee.CurrentState = charge = null;
            if (Near(t, 4.5f)) { scanner.m_recharging = true; scanner.m_rechargeDuration = 4f; scanner.m_rechargeStartTime = Time.time; }
            if (Near(t, 7.6f)) scanner.m_recharging = false;
            // The same door is opened three times, once of them at the same moment the melee
            // charge ends.
            if (Near(t, 5.0f) || Near(t, 6.0f) || Near(t, 8.5f)) GameHost.OpenAlarmDoor(door);

            Time.AdvanceFrame(GameHost.FrameSeconds);
            // Every 15th frame is every quarter second, giving 36 status lines over the run.
            if (frame % 15 == 0) Console.WriteLine($"[frame] t={Time.time:0.00} " + string.Join("  ", Slots.Select(s => Show(host, s))));
            // Runs after every frame, so each sound or voice request is printed at the frame it
            // appeared.
            PrintHeard(player, heard);
        }

        host.Plugin.Unload();
        // One more frame passes after Unload before the final state is printed.
        Time.AdvanceFrame(GameHost.FrameSeconds);
        Console.WriteLine($"[host] after Unload: ready={Plugin.Ready}; pump={(BepInEx.Unity.IL2CPP.BasePlugin.ManagerObject.GetComponent<SelroTra.EquipmentTimers.Ui.EquipmentTimerOverlay>() != null ? "mounted" : "gone")}"
            + $"; labels={Slots.Count(s => FindAny(host, s))}; audio sources={UnityEngine.Object.FindObjectsOfType<AudioSource>().Length}.");
    }

    private static bool Near(float t, float at) => Math.Abs(t - at) < GameHost.FrameSeconds / 2f;

    private static string Show(GameHost host, InventorySlot slot)
    {
        var label = host.Label(slot);
        // "-" means no active, rendered timer label sits in that slot's row.
        return $"{slot}=" + (label == null ? "-" : $"'{label.text}' {GameHost.Describe(label.color)}");
    }

    private static bool FindAny(GameHost host, InventorySlot slot)
    {
        var row = host.Row(slot).transform;
        for (var i = 0; i < row.childCount; i++) if (row.GetChild(i).name == GameHost.LabelName) return true;
        return false;
    }

    /// <summary>Prints each event, voice line and sound the game was asked for since the last call.</summary>
    private static void PrintHeard(PlayerAgent player, int[] printed)
    {
        // The five lists come in a fixed order, matching the five counters in the array that Main
        // passes in.
        var sources = new[]
        {
            player.Sound.Posted.Select(p => "player sound event " + p.EventId).ToList(),
            CellSound.Posted.Select(id => "global sound event " + id).ToList(),
            player.Voice.SaidLines.Select(id => "local voice line " + id).ToList(),
            PlayerVoiceManager.Wanted.Select(w => $"voice system line {w.EventId} for character {w.CharacterID}").ToList(),
            UnityEngine.Object.FindObjectsOfType<AudioSource>().SelectMany(a => a.OneShots).Select(o => $"wav {o.Clip.name} at volume {o.Volume:0.00}").ToList(),
        };
        for (var k = 0; k < sources.Length; k++)
        {
            // printed[k] holds how many entries of source k were already shown, so only entries
            // added since the last call are written.
            for (var i = printed[k]; i < sources[k].Count; i++) Console.WriteLine($"[game] t={Time.time:0.00} {sources[k][i]}");
            printed[k] = sources[k].Count;
        }
    }
}
