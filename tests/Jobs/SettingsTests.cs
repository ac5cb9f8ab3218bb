/*
 * Checks the alarm-door voice call and settings changed while frames run, against the one plug-in
 * World keeps for the run. The first test edits the config file on disk with regex replacements
 * and waits 3.1 seconds, longer than the call window, before each new door event. The second sets
 * the plug-in's setting values directly and waits a single frame before reading the label. Both
 * restore the original file or default values in finally, since the plug-in and its settings
 * outlive the test.
 */
using System.Linq;
using System.Text.RegularExpressions;
using EquipmentTimers.Example;
using Player;
using SelroTra.EquipmentTimers;
using UnityEngine;
using Xunit;

namespace EquipmentTimers.Tests;

// The alarm-door call and settings changed while the game runs.
public class SettingsTests
{
    [Fact]
    public void AlarmDoorCallIsSaidOncePer3SecondsToTheAudienceInTheConfigFile()
    {
        var host = World.New();
        var player = host.RegisterPlayer(characterId: 2);
        var door = host.NewDoor();
        GameHost.Frames(0.1f);

        GameHost.OpenAlarmDoor(door);
        GameHost.Frames(1f);
        // A second opening 1 second after the first falls inside the 3-second window and is not
        // said again.
        GameHost.OpenAlarmDoor(door);
        GameHost.Frames(3f);
        // After 4 seconds in all the window has passed, yet a drop-in opening adds nothing: Wanted
        // still holds only the first call, for character 2.
        GameHost.OpenAlarmDoor(door, dropIn: true);
        Assert.Equal(new[] { (2, AK.EVENTS.PLAY_CL_ONME) }, PlayerVoiceManager.Wanted);
        // The next opening at the same moment without dropIn is said, so the drop-in opening did
        // not restart the window.
        GameHost.OpenAlarmDoor(door);
        Assert.Equal(2, PlayerVoiceManager.Wanted.Count);

        var original = World.ConfigText;
        try
        {
            // Audience set to LocalOnly in the file; the 3.1 seconds that follow also let the
            // window lapse.
            World.WriteConfig(Regex.Replace(original, "(?m)^AlarmDoorCallAudience = .*$", "AlarmDoorCallAudience = LocalOnly"));
            GameHost.Frames(3.1f);
            door.CurrentSyncState.status = LevelGeneration.eDoorStatus.Open_PuzzleActivated;
            // Under LocalOnly the call is heard in the player's own Voice.SaidLines, and Wanted is
            // not touched.
            door.AttemptDoorInteraction(LevelGeneration.eDoorInteractionType.Interact, 0f, 0f, Vector3.zero, player);
            Assert.Equal(new[] { AK.EVENTS.PLAY_CL_ONME }, player.Voice.SaidLines);

            // With AlarmDoorCall false, a later opening adds nothing locally or to Wanted.
            World.WriteConfig(Regex.Replace(World.ConfigText, "(?m)^AlarmDoorCall = .*$", "AlarmDoorCall = false"));
            GameHost.Frames(3.1f);
            GameHost.OpenAlarmDoor(door);
            Assert.Single(player.Voice.SaidLines);
            Assert.Equal(2, PlayerVoiceManager.Wanted.Count);
        }
        finally
        {
            // The text read before any edit goes back, so later tests start from it.
            World.WriteConfig(original);
        }
    }

    [Fact]
    public void ChangedSettingsApplyOnTheNextFrame()
    {
        var host = World.New();
        host.RegisterPlayer();
        host.EquipWeapon(30);
        host.SetupHud(InventorySlot.GearStandard);
        GameHost.Frames(0.1f);
        try
        {
            // "255,0,0" reads as byte RGB, full red with alpha 1; the word "green" is accepted too
            // and gives a green channel of 0.95 to two places.
            Plugin.ReadyColor.Value = "255,0,0";
            GameHost.Frames(GameHost.FrameSeconds);
            Assert.Equal(new Color(1f, 0f, 0f, 1f), host.Label(InventorySlot.GearStandard).color);
            Plugin.ReadyColor.Value = "green";
            GameHost.Frames(GameHost.FrameSeconds);
            Assert.Equal(0.95f, host.Label(InventorySlot.GearStandard).color.g, 2);

            var before = host.Label(InventorySlot.GearStandard).rectTransform.anchoredPosition.x;
            // A larger GapRatio must move the label left, so its anchored x shrinks.
            Plugin.GapRatio.Value = 1.5f;
            GameHost.Frames(GameHost.FrameSeconds);
            Assert.True(host.Label(InventorySlot.GearStandard).rectTransform.anchoredPosition.x < before);

            // ShowReload off, and then Enabled off with ShowReload back on, each remove the text.
            Plugin.ShowReload.Value = false;
            GameHost.Frames(GameHost.FrameSeconds);
            Assert.Null(host.Text(InventorySlot.GearStandard));
            Plugin.ShowReload.Value = true;
            Plugin.Enabled.Value = false;
            GameHost.Frames(GameHost.FrameSeconds);
            Assert.Null(host.Text(InventorySlot.GearStandard));

            // Verbose logging raises the log budget to 400 at once, with no frame in between.
            Plugin.VerboseLog.Value = true;
            Assert.Equal(400, Plugin.LogLineBudget);
        }
        finally
        {
            // Every changed setting goes back to its default so later tests see the usual values.
            Plugin.ReadyColor.Value = "#6BF25A";
            Plugin.GapRatio.Value = 0.22f;
            Plugin.ShowReload.Value = true;
            Plugin.Enabled.Value = true;
            Plugin.VerboseLog.Value = false;
        }
    }
}
