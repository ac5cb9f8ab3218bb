// Test host: one plug-in per test run, loaded as the mod loader does (its state is static and the
// Harmony patches last for the process), and a fresh game world for each job test.
using System;
using System.IO;
using EquipmentTimers.Example;
using HarmonyLib;
using Player;
using SelroTra.EquipmentTimers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EquipmentTimers.Tests;

internal static class World
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "equipment-timers-tests-" + Guid.NewGuid().ToString("N"));
    private static Plugin _plugin;
    private static GameHost _last;

    /// <summary>A new world with the plug-in loaded; the previous world leaves the level.</summary>
    public static GameHost New()
    {
        _last?.Teardown();
        if (!Plugin.Ready)
        {
            // A reload after a test's Unload: the loader would start a new process, so the old
            // patches are taken off first.
            new Harmony("SelroTra.EquipmentTimers").UnpatchAll("SelroTra.EquipmentTimers");
            var loader = new GameHost();
            loader.Load(Root);
            _plugin = loader.Plugin;
        }
        CellSound.OnLevelCleanup();
        CellSound.Posted.Clear();
        PlayerVoiceManager.Wanted.Clear();
        _last = new GameHost { Plugin = _plugin };
        return _last;
    }

    public static string ConfigText => File.ReadAllText(_plugin.Config.ConfigFilePath);

    public static void WriteConfig(string text) => File.WriteAllText(_plugin.Config.ConfigFilePath, text);
}
