/*
 * Checks the plug-in's load and unload against the config file, the load log line, the patched HUD
 * and the overlay component. Keys lists every setting the file must hold as a "Key = " line. The
 * first test ends with Unload, after which World.New takes off the Harmony patches and loads a
 * fresh plug-in; the second test uses that reload to show a value already in the file survives
 * loading.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Unity.IL2CPP;
using EquipmentTimers.Example;
using Player;
using SelroTra.EquipmentTimers;
using SelroTra.EquipmentTimers.Ui;
using Xunit;

namespace EquipmentTimers.Tests;

// Start and stop.
public class StartTests
{
    /// <summary>
    /// Each key is matched only at a line start, so a "##" description line mentioning it does not
    /// count.
    /// </summary>
    private static readonly string[] Keys =
    {
        "Enabled", "ShowMeleeCharge", "ShowReload", "ShowScanner", "ShowGlueGun", "ShowSentryAmmo",
        "CustomReadySounds", "PlayReadySound", "ReadyCueAudience", "AlarmDoorCall", "AlarmDoorCallAudience",
        "ReadySoundEvent", "ReadyHoldSeconds", "OverrunGraceSeconds", "GapRatio", "MinGap", "MaxGap",
        "LabelWidthRatio", "MinLabelWidth", "ReadyColor", "NeutralAlpha", "VerboseLog",
    };

    [Fact]
    public void LoadBindsEverySettingPatchesTheGameAndUnloadTearsDown()
    {
        var host = World.New();
        var config = World.ConfigText;
        Assert.All(Keys, key => Assert.Matches(new Regex("(?m)^" + key + " = "), config));
        Assert.Contains("## Show the sentry tool read-out", config);
        Assert.Contains("[General]", config);
        Assert.Contains("[Layout]", config);
        Assert.Contains("[Debug]", config);
        // The load line must carry the version, the alarm-door call state with its audience, and
        // "patches=applied."; the "[call]" hook message must not appear.
        Assert.Contains(host.Plugin.Log.Lines, line => line.Contains("EquipmentTimers 1.1.17 loaded;")
            && line.Contains("alarmDoorCall=on (Everyone)") && line.Contains("patches=applied."));
        Assert.DoesNotContain(host.Plugin.Log.Lines, line => line.Contains("[call] the alarm-door hooks"));

        // The pump ticks the controller, which reached the HUD through the patched registration.
        host.RegisterPlayer();
        host.EquipWeapon(30);
        host.SetupHud(InventorySlot.GearStandard);
        GameHost.Frames(0.1f);
        // A freshly equipped 30-round weapon reads READY on the standard row.
        Assert.Equal("READY", host.Text(InventorySlot.GearStandard));

        // After Unload and one frame the plug-in is not Ready, the overlay is gone from the
        // manager object, no live labels remain and the row has no label.
        Assert.True(host.Plugin.Unload());
        GameHost.Frames(0.1f);
        Assert.False(Plugin.Ready);
        Assert.Null(BasePlugin.ManagerObject.GetComponent<EquipmentTimerOverlay>());
        Assert.Equal(0, TimerController.LiveLabelCount);
        Assert.Null(host.Label(InventorySlot.GearStandard));
    }

    [Fact]
    public void ALoadKeepsTheValuesAlreadyInTheFile()
    {
        // Loading then unloading leaves a file to edit; 1.5 is written while no plug-in is loaded,
        // so the next load must read it and keep it in the file.
        World.New().Plugin.Unload();
        World.WriteConfig(Regex.Replace(World.ConfigText, "(?m)^ReadyHoldSeconds = .*$", "ReadyHoldSeconds = 1.5"));
        try
        {
            World.New();
            Assert.Equal(1.5f, Plugin.ReadyHoldSeconds.Value);
            Assert.Matches("(?m)^ReadyHoldSeconds = 1.5$", World.ConfigText);
        }
        finally
        {
            // ReadyHoldSeconds goes back to 0.6 for later tests.
            Plugin.ReadyHoldSeconds.Value = 0.6f;
        }
    }
}
