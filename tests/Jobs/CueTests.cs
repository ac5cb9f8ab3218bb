/*
 * Checks that the ready-sound cue map, read from a JSON file beside the plug-in, decides what
 * plays when equipment becomes ready. The test writes a short 16-bit mono WAV and a map that gives
 * the weapon that WAV at half volume and gives melee no cue. It then completes a reload and a
 * melee charge in the same frame. It expects exactly one one-shot with the WAV's 800 samples at
 * volume 0.5, no posted sound event, and a log line saying melee is silenced. A broken file must
 * leave the earlier map in force, and the finally block restores the default map for later tests.
 */
using System;
using System.IO;
using System.Linq;
using EquipmentTimers.Example;
using Gear;
using Player;
using SelroTra.EquipmentTimers;
using UnityEngine;
using Xunit;

namespace EquipmentTimers.Tests;

// The ready cue chosen by Assets/Audio/ready-sounds.json beside the plug-in DLL.
public class CueTests
{
    /// <summary>
    /// Builds a minimal PCM WAV in memory: a RIFF header, a 16-byte fmt chunk and a data chunk of
    /// samples 16-bit values. For 800 samples the data is 1600 bytes and the RIFF size is 36 + 1600
    /// = 1636, which is 0.1 s at 8000 Hz.
    /// </summary>
    private static byte[] Wav16Mono(int samples)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // The RIFF size counts everything after its own 8-byte header: 4 bytes for "WAVE", 24 for
        // the fmt chunk and 8 for the data chunk header, hence 36 plus the sample bytes.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + samples * 2); w.Write("WAVE"u8.ToArray());
        // fmt chunk: size 16, format 1 (uncompressed PCM) and 1 channel.
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
        // 8000 samples per second; the byte rate 16000 is 8000 × 1 channel × 2 bytes; the block
        // align is 2 bytes and there are 16 bits per sample.
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(samples * 2);
        // A rising ramp cast to short, which wraps past 32767 under the default unchecked
        // conversion. The test only asserts the sample count, not the sample values.
        for (var i = 0; i < samples; i++) w.Write((short)(i * 100));
        return stream.ToArray();
    }

    [Fact]
    public void CueMapPlaysAWavAtItsVolumeSilencesMeleeAndFallsBackWhenBroken()
    {
        var host = World.New();
        // Both files are written before the setting toggle below, and that toggle is what loads
        // them into the plug-in.
        var audio = Path.Combine(Plugin.PluginDirectory, "Assets", "Audio");
        Directory.CreateDirectory(audio);
        File.WriteAllBytes(Path.Combine(audio, "ding.wav"), Wav16Mono(800));
        File.WriteAllText(Plugin.ReadySoundConfigPath,
            "{ \"cues\": { \"weapon\": { \"type\": \"wav\", \"file\": \"ding.wav\", \"volume\": 0.5 }, \"melee\": { \"type\": \"none\" } } }");
        try
        {
            var player = host.RegisterPlayer();
            var weapon = host.Equip<BulletWeapon>(InventorySlot.GearStandard);
            weapon.MaxClip = 30;
            weapon.ReloadTime = 1f;
            var melee = host.Equip<MeleeWeaponFirstPerson>(InventorySlot.GearMelee);
            host.SetupHud(InventorySlot.GearStandard, InventorySlot.GearMelee);
            Plugin.VerboseLog.Value = true; // any setting change rereads the cue map
            GameHost.Frames(0.1f);

            // Starts the melee half charged: 0.5 s of a 1 s charge.
            var charge = new MWS_ChargeUp { m_maxDamageTime = 1f, m_elapsed = 0.5f };
            melee.CurrentState = charge;
            weapon.IsReloading = true;
            GameHost.Frames(0.5f);
            // Ends the reload with a full clip and completes the charge, so both items become
            // ready in the same frame.
            weapon.IsReloading = false;
            weapon.CurrentClip = 30;
            weapon.ClipFull = true;
            charge.m_elapsed = 1f;
            charge.m_chargeUpDone = true;
            GameHost.Frames(0.1f);
            // Exactly one one-shot across every AudioSource: the weapon's WAV. The melee cue of
            // type none plays nothing.
            var shot = Assert.Single(UnityEngine.Object.FindObjectsOfType<AudioSource>().SelectMany(s => s.OneShots));
            Assert.Equal(0.5f, shot.Volume);
            Assert.Equal(800, shot.Clip.samples);
            // No event was posted to the player's sound, so the WAV cue took the place of the
            // posted ready event that HudTests expects with no map.
            Assert.Empty(player.Sound.Posted);
            Assert.Contains(host.Plugin.Log.Lines, line => line.Contains("cue 'melee' is silenced by the cue map"));

            // A broken file keeps the map it had, with a warning.
            File.WriteAllText(Plugin.ReadySoundConfigPath, "{ broken");
            // Flipping the setting back is a second change, so the broken file is read here.
            Plugin.VerboseLog.Value = false;
            Assert.Contains(host.Plugin.Log.Lines, line => line.Contains("is not usable") && line.Contains("keeping the previous cue map"));
            // After the failed read the weapon cue still comes from the WAV file.
            Assert.Equal(SelroTra.EquipmentTimers.Audio.ReadyCueSource.WavFile, Plugin.ReadySounds.For("weapon").Source);
        }
        finally
        {
            // Removes the map, turns the setting off and reloads the cue map, so later tests do
            // not inherit the WAV cue.
            File.Delete(Plugin.ReadySoundConfigPath);
            Plugin.VerboseLog.Value = false;
            Plugin.ReloadReadySounds();
        }
    }
}
