/*
 * Boots the mod: binds every setting, locates the plugin folder, loads the ready-cue map, builds
 * the timer policy and layout snapshots, registers and mounts the per-frame overlay component,
 * then attaches the Harmony patches and the separate alarm-door hooks. Other code reads the shared
 * static state kept here: the bound entries, the Policy and Style snapshots, the current
 * ReadySounds map and the Ready flag. Any setting change rebuilds both snapshots and rereads the
 * cue map. The audience choices and the alarm-door flag are reread from the config file text on
 * every access, so they take effect without a restart.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SelroTra.EquipmentTimers.Audio;
using SelroTra.EquipmentTimers.Timers;
using SelroTra.EquipmentTimers.Ui;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SelroTra.EquipmentTimers;

[BepInPlugin("SelroTra.EquipmentTimers", "EquipmentTimers", "1.1.17")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Set first thing in Load; the static readers check it and the entries for null, so a call
    /// made before Load gets built-in defaults instead of throwing.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Becomes true once the overlay has been mounted and before any patching, so it is true even
    /// when patching fails; Unload sets it back to false.
    /// </summary>
    internal static bool Ready;

    /// <summary>
    /// All entries stay null until Load binds them; the readers of the timer and layout entries
    /// then substitute the same value that Load uses as the bind default.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> ShowMeleeCharge;
    internal static ConfigEntry<bool> ShowReload;
    internal static ConfigEntry<bool> ShowScanner;
    internal static ConfigEntry<bool> PlayReadySound;
    internal static ConfigEntry<string> ReadyCueAudienceSetting;
    internal static ConfigEntry<bool> AlarmDoorCall;
    internal static ConfigEntry<string> AlarmDoorCallAudienceSetting;
    internal static ConfigEntry<bool> ShowGlueGun;
    internal static ConfigEntry<bool> ShowSentryAmmo;
    internal static ConfigEntry<bool> CustomReadySounds;
    internal static ConfigEntry<string> ReadySoundEvent;
    internal static ConfigEntry<float> ReadyHoldSeconds;
    internal static ConfigEntry<float> OverrunGraceSeconds;
    internal static ConfigEntry<float> GapRatio;
    internal static ConfigEntry<float> MinGap;
    internal static ConfigEntry<float> MaxGap;
    internal static ConfigEntry<float> LabelWidthRatio;
    internal static ConfigEntry<float> MinLabelWidth;
    internal static ConfigEntry<string> ReadyColor;
    internal static ConfigEntry<float> NeutralAlpha;
    internal static ConfigEntry<bool> VerboseLog;

    /// <summary>
    /// Null when the DLL folder is unknown or rejected by ReadySoundPaths.IsUsableRoot;
    /// ReloadReadySounds then stays on the built-in cues.
    /// </summary>
    private static string _pluginDirectory;
    /// <summary>
    /// Each snapshot is replaced as a whole by Refresh rather than edited in place.
    /// </summary>
    private static TimerPolicy _policy = TimerPolicy.Default();
    private static TimerStyle _style = TimerStyle.Default;
    // Built-in cue map until the cue map file is loaded.
    private static ReadySoundConfig _readySounds = ReadySoundConfig.Default();

    /// <summary>
    /// The mounted component whose Update drives the timers; null when mounting failed or after
    /// Unload.
    /// </summary>
    private static EquipmentTimerOverlay _overlay;

    /// <summary>
    /// 40 lines by default and before Load binds VerboseLog, 400 with verbose logging on.
    /// </summary>
    internal static int LogLineBudget => VerboseLog != null && VerboseLog.Value ? 400 : 40;
    internal static TimerPolicy Policy => _policy;
    internal static TimerStyle Style => _style;
    /// <summary>
    /// Resolved on every access, so a changed ReadySoundEvent applies to the next cue; 'None'
    /// yields 0 and any unlisted name falls back to IMPLANTREADY.
    /// </summary>
    internal static uint ReadySoundId => ResolveEvent(ReadySoundEvent == null
        ? "IMPLANTREADY"
        : ReadySoundEvent.Value);
    /// <summary>
    /// Both audiences go through ResolveAudience, which reads the whole config file from disk on
    /// each access.
    /// </summary>
    internal static ReadyCueAudience Audience => ResolveAudience(ReadyCueAudienceSetting, "ReadyCueAudience");
    internal static ReadyCueAudience AlarmDoorAudience => ResolveAudience(AlarmDoorCallAudienceSetting,
        AlarmDoorCallPolicy.AudienceKey);
    // Read from the config file first, falling back to the typed entry.
    internal static bool AlarmDoorCallEnabled
    {
        get
        {
            // The value written in the file wins over the typed entry; any read or parse exception
            // is swallowed and the typed entry decides instead.
            try
            {
                var path = Instance == null || Instance.Config == null ? null : Instance.Config.ConfigFilePath;
                if (!string.IsNullOrEmpty(path) && File.Exists(path) &&
                    AlarmDoorCallPolicy.TryReadFlagFromIni(File.ReadAllText(path), AlarmDoorCallPolicy.FlagKey, out var flag))
                {
                    return flag;
                }
            }
            catch
            {
            }
            // Before Load binds the entry this reports enabled, matching the bind default of true.
            return AlarmDoorCall == null || AlarmDoorCall.Value;
        }
    }

    // PLAY_CL_ONME, the "On me!" character line.
    internal static uint AlarmDoorCallEventId => AK.EVENTS.PLAY_CL_ONME;

    /// <summary>
    /// Looks up iniKey in the raw config file text, then tries the bound entry's string, and
    /// returns LocalOnly when neither parses; that last fallback is the same for both callers.
    /// </summary>
    private static ReadyCueAudience ResolveAudience(ConfigEntry<string> entry, string iniKey)
    {
        try
        {
            var path = Instance == null || Instance.Config == null ? null : Instance.Config.ConfigFilePath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path) &&
                ReadyCueAudiencePolicy.TryReadFromIni(File.ReadAllText(path), iniKey, out var fromFile))
            {
                return fromFile;
            }
        }
        catch
        {
        }
        if (entry != null && ReadyCueAudiencePolicy.TryParse(entry.Value, out var byConfig))
        {
            return byConfig;
        }
        return ReadyCueAudience.LocalOnly;
    }

    internal static ReadySoundConfig ReadySounds => _readySounds;
    internal static string PluginDirectory => _pluginDirectory;
    internal static string ReadySoundConfigPath => ReadySoundPaths.ConfigPath(_pluginDirectory);

    /// <summary>
    /// Swaps the active cue map by outcome: no plugin folder or no file resets it to the built-in
    /// defaults, an unparsable file or a read exception keeps the current map, and a valid file
    /// replaces it whole.
    /// </summary>
    internal static void ReloadReadySounds()
    {
        var path = ReadySoundConfigPath;
        if (string.IsNullOrEmpty(_pluginDirectory) || string.IsNullOrEmpty(path))
        {
            _readySounds = ReadySoundConfig.Default();
            Instance?.Log.LogWarning(
                "[sound] the plugin folder could not be located; custom cues and WAV files are disabled this session.");
            return;
        }

        try
        {
            // A missing file is not an error: the map goes back to defaults, so deleting the file
            // and then changing any setting undoes earlier custom cues.
            if (!File.Exists(path))
            {
                _readySounds = ReadySoundConfig.Default();
                Instance?.Log.LogInfo("[sound] no cue map at " + path + "; using the built-in default cues.");
                return;
            }

            if (!ReadySoundConfig.TryParse(File.ReadAllText(path), out var parsed, out var reason))
            {
                // Keep whatever cue map is still valid; never half-apply a broken one.
                Instance?.Log.LogWarning("[sound] " + path + " is not usable (" + reason + "); keeping the previous cue map.");
                return;
            }

            _readySounds = parsed;
            Instance?.Log.LogInfo("[sound] cue map loaded from " + path
                + "; cues=" + parsed.Cues.Count + "; default=" + parsed.Fallback.Source + ".");
            // At most six of the parser's warnings are logged per reload, however many it
            // returned.
            for (var i = 0; i < parsed.Warnings.Count && i < 6; i++)
            {
                Instance?.Log.LogWarning("[sound] " + parsed.Warnings[i]);
            }
        }
        catch (Exception ex)
        {
            Instance?.Log.LogWarning("[sound] could not read " + path + ": " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The order matters: entries are bound before anything reads them, the folder is resolved
    /// before the sound player and cue map use it, Refresh runs before the overlay starts ticking,
    /// and the type is registered with IL2CPP before AddComponent can create it.
    /// </summary>
    public override void Load()
    {
        Instance = this;
        Enabled = Config.Bind("General", "Enabled", true,
            "Draw the equipment timers. Turning this off hides every label immediately; nothing else changes.");
        ShowMeleeCharge = Config.Bind("General", "ShowMeleeCharge", true,
            "Show the remaining time until the melee charge-up reaches full damage.");
        ShowReload = Config.Bind("General", "ShowReload", true,
            "Show the remaining reload time for primary and secondary weapons.");
        ShowScanner = Config.Bind("General", "ShowScanner", true,
            "Show the BioTracker (enemy scanner) recharge countdown.");
        ShowGlueGun = Config.Bind("General", "ShowGlueGun", true,
            "Show the GlueGun charge read-out: the native burst shot count and the charge "
            + "time already accumulated, on one line, only while the charge is being held.");
        ShowSentryAmmo = Config.Bind("General", "ShowSentryAmmo", true,
            "Show the sentry tool read-out: current/cap from your own class-ammo pool "
            + "while the sentry is carried, and the placed sentry's own ammo percentage "
            + "while it is deployed.");
        CustomReadySounds = Config.Bind("General", "CustomReadySounds", true,
            "Use Assets/Audio/ready-sounds.json to choose the ready cue per timer (native Wwise "
            + "event, character voice line, or a local .wav). 'false' ignores the JSON and uses "
            + "ReadySoundEvent for every cue.");
        PlayReadySound = Config.Bind("General", "PlayReadySound", true,
            "Play one vanilla Wwise UI event when a timer really completes. Cancels, the first observation and weapon switches never play it.");
        ReadyCueAudienceSetting = Config.Bind("General", "ReadyCueAudience", "LocalOnly", new ConfigDescription(
            "Who hears a ready cue. 'LocalOnly' (default) plays it on this client only, so the lobby does not hear "
            + "your scan-ready voice line; 'Everyone' hands a character voice line to the game's own voice system, "
            + "which replicates it to every player. Changing this takes effect on the next completion, no restart.",
            new AcceptableValueList<string>("LocalOnly", "Everyone")));
        AlarmDoorCall = Config.Bind("General", "AlarmDoorCall", true,
            "When anyone opens an alarm door - yourself included - the local character calls the vanilla "
            + "\"On me!\" line (PLAY_CL_ONME). 'false' silences this feature only; the timers keep working.");
        AlarmDoorCallAudienceSetting = Config.Bind("General", "AlarmDoorCallAudience", "Everyone", new ConfigDescription(
            "Who hears the alarm-door call. 'Everyone' (default) hands the line to the game's own voice system, "
            + "so the whole team hears it; 'LocalOnly' keeps it on this client. Changing this takes effect on "
            + "the next call, no restart.",
            new AcceptableValueList<string>("LocalOnly", "Everyone")));
        ReadySoundEvent = Config.Bind("General", "ReadySoundEvent", "IMPLANTREADY", new ConfigDescription(
            "Vanilla Wwise event used for the one-shot ready cue. 'None' disables the sound without touching "
            + "the green READY label.",
            new AcceptableValueList<string>(
                "IMPLANTREADY", "IMPLANTREADYSMALL", "HUD_SCAN_COMPLETE_INDICATION",
                "BUTTONGENERICBLIPACTIVATED", "BUTTONGENERICBLIPONE", "None")));
        ReadyHoldSeconds = Config.Bind("General", "ReadyHoldSeconds", 0.6f, new ConfigDescription(
            "How long the green READY label stays after a real completion. Clamped to 0.2-3 seconds.",
            new AcceptableValueRange<float>(0.2f, 3f)));
        OverrunGraceSeconds = Config.Bind("General", "OverrunGraceSeconds", 2.5f, new ConfigDescription(
            "If the native action is still running this long after the countdown hit zero, the label is dropped "
            + "silently instead of claiming success. Clamped to 0.5-10 seconds.",
            new AcceptableValueRange<float>(0.5f, 10f)));
        GapRatio = Config.Bind("Layout", "GapRatio", 0.22f, new ConfigDescription(
            "Gap between the timer and the native equipment name, as a fraction of the native font size. Clamped to 0.02-1.5.",
            new AcceptableValueRange<float>(0.02f, 1.5f)));
        MinGap = Config.Bind("Layout", "MinGap", 2f, new ConfigDescription(
            "Lower clamp for that gap, in canvas units.", new AcceptableValueRange<float>(0f, 40f)));
        MaxGap = Config.Bind("Layout", "MaxGap", 40f, new ConfigDescription(
            "Upper clamp for that gap, in canvas units.", new AcceptableValueRange<float>(2f, 200f)));
        LabelWidthRatio = Config.Bind("Layout", "LabelWidthRatio", 4f, new ConfigDescription(
            "Width of the timer box, as a multiple of the native font size. The text is left-aligned "
            + "on the shared column, and the whole column (widest label + this gap) stays left of "
            + "every native name. Clamped to 1.5-12.", new AcceptableValueRange<float>(1.5f, 12f)));
        MinLabelWidth = Config.Bind("Layout", "MinLabelWidth", 24f, new ConfigDescription(
            "Lower clamp for that width, in canvas units.", new AcceptableValueRange<float>(8f, 200f)));
        ReadyColor = Config.Bind("Layout", "ReadyColor", "#6BF25A",
            "Colour of the READY label. Accepts #RRGGBB or 'r,g,b' (0-1 or 0-255).");
        NeutralAlpha = Config.Bind("Layout", "NeutralAlpha", 0.92f, new ConfigDescription(
            "Opacity of the neutral countdown; it always inherits the native name colour.",
            new AcceptableValueRange<float>(0.2f, 1f)));
        VerboseLog = Config.Bind("Debug", "VerboseLog", false,
            "Raise the bounded log budget from 40 to 400 lines. The plugin still never logs per frame.");

        _pluginDirectory = ResolvePluginDirectory();
        ReadySoundPlayer.Initialize(_pluginDirectory);
        ReloadReadySounds();

        // Fires for any bound entry in any section, so even a layout tweak rereads the cue map
        // from disk.
        Config.SettingChanged += (_, _) =>
        {
            Refresh();
            ReloadReadySounds();
        };
        // Builds the first snapshots from the values just bound; until then Policy and Style hold
        // the hard-coded defaults.
        Refresh();

        // Il2CppInterop must know the managed type before the game side can instantiate it, so
        // this has to precede MountOverlay.
        ClassInjector.RegisterTypeInIl2Cpp<EquipmentTimerOverlay>();
        MountOverlay();

        Ready = true;

        var patchCount = 0;
        var harmony = new Harmony("SelroTra.EquipmentTimers");
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
            // patchCount stays 0 when PatchAll throws, and the closing log then reports the
            // patches as FAILED and the alarm call as attached-but-inert.
            patchCount = harmony.GetPatchedMethods() == null ? 0 : 1;
        }
        catch (Exception ex)
        {
            Log.LogWarning("Harmony patching failed; timers stay disabled this session: " + ex.Message);
        }

        string alarmDoorFailure;
        // The alarm-door hooks use the same Harmony instance but are attached separately, so their
        // failure, reported either as a returned reason string or as an exception, leaves the
        // timers running.
        try
        {
            alarmDoorFailure = Patches.AlarmDoorCallPatches.Apply(harmony);
            if (alarmDoorFailure != null)
            {
                Log.LogWarning("[call] the alarm-door hooks could not be attached (" + alarmDoorFailure
                    + "); everything else still works.");
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning("[call] the alarm-door hooks could not be attached: " + ex.GetType().Name);
        }

        // Building this line may read the config file again, through AlarmDoorCallEnabled and
        // AlarmDoorAudience.
        Log.LogInfo($"EquipmentTimers 1.1.17 loaded; read-only HUD labels left of "
            + $"the native equipment names; "
            + $"enabled={Enabled.Value}; melee={ShowMeleeCharge.Value}; reload={ShowReload.Value}"
            + $"; scanner={ShowScanner.Value}; sentry={ShowSentryAmmo.Value}; "
            + $"alarmDoorCall={(patchCount > 0 ? (AlarmDoorCallEnabled ? "on" : "off") : "attached-but-inert")}"
            + $" ({AlarmDoorAudience}); "
            + $"hold={ReadyHoldSeconds.Value:0.00}s; patches={(patchCount > 0 ? "applied" : "FAILED")}.");
    }

    /// <summary>
    /// Does nothing when a live component already exists; otherwise adds the injected component
    /// through BasePlugin.AddComponent, and on any failure leaves _overlay null so no label is
    /// drawn for the session.
    /// </summary>
    private void MountOverlay()
    {
        if (HasOverlay())
        {
            return;
        }
        try
        {
            _overlay = AddComponent<EquipmentTimerOverlay>();
            if (_overlay == null)
            {
                Log.LogWarning("[hud] the injected pump could not be added; no label will be drawn this session.");
            }
        }
        catch (Exception ex)
        {
            _overlay = null;
            Log.LogWarning("[hud] mounting the injected pump failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The first test uses Unity's overloaded equality, which also reports a destroyed component as
    /// null, so a destroyed overlay counts as absent.
    /// </summary>
    private static bool HasOverlay()
    {
        var o = _overlay;
        if (o == null)
        {
            return false;
        }
        try
        {
            return o != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Destroying the component triggers its OnDestroy, which shuts the TimerController down, and
    /// the labels are destroyed with it; the sound player is shut down afterwards with errors
    /// ignored, and unloading always reports success.
    /// </summary>
    public override bool Unload()
    {
        try
        {
            if (HasOverlay())
            {
                UnityEngine.Object.Destroy(_overlay);
            }
            TimerController.DestroyRows();
        }
        catch (Exception ex)
        {
            Log?.LogWarning("[hud] unmounting the injected pump failed: " + ex.GetType().Name);
        }
        _overlay = null;
        Ready = false;
        try
        {
            ReadySoundPlayer.Shutdown();
        }
        catch
        {
        }
        return true;
    }

    /// <summary>
    /// Builds both snapshots from the current entries: hold and grace pass through
    /// TimerPolicy.Sanitized with fixed remaining arguments, an unparsable ReadyColor such as
    /// 'green' falls back to TimerColor.DefaultReady, and the ready colour is always fully opaque.
    /// </summary>
    internal static void Refresh()
    {
        _policy = TimerPolicy.Sanitized(
            ReadyHoldSeconds == null ? TimerPolicy.DefaultReadyHoldSeconds : ReadyHoldSeconds.Value,
            OverrunGraceSeconds == null ? TimerPolicy.DefaultOverrunGraceSeconds : OverrunGraceSeconds.Value,
            true, "READY", 1);

        if (ReadyColor == null || !TimerColor.TryParse(ReadyColor.Value, out var color))
        {
            color = TimerColor.DefaultReady;
        }

        _style = new TimerStyle(
            GapRatio == null ? 0.22f : GapRatio.Value,
            MinGap == null ? 2f : MinGap.Value,
            MaxGap == null ? 40f : MaxGap.Value,
            LabelWidthRatio == null ? 4f : LabelWidthRatio.Value,
            MinLabelWidth == null ? 24f : MinLabelWidth.Value,
            new Color(color.R, color.G, color.B, 1f),
            NeutralAlpha == null ? 0.92f : NeutralAlpha.Value);
    }

    /// <summary>
    /// Maps each kind to its show switch; an unbound switch counts as shown, and any kind not
    /// listed is never shown.
    /// </summary>
    internal static bool KindEnabled(TimerKind kind)
    {
        switch (kind)
        {
            case TimerKind.MeleeCharge:
                return ShowMeleeCharge == null || ShowMeleeCharge.Value;
            case TimerKind.Reload:
                return ShowReload == null || ShowReload.Value;
            case TimerKind.ScannerRecharge:
                return ShowScanner == null || ShowScanner.Value;
            case TimerKind.GlueGunCharge:
                return ShowGlueGun == null || ShowGlueGun.Value;
            case TimerKind.SentryAmmo:
                return ShowSentryAmmo == null || ShowSentryAmmo.Value;
            default:
                return false;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against the event names offered by ReadySoundEvent: 'None' gives
    /// 0, and anything else, including 'implantreadysmall' in lower case, gives IMPLANTREADY.
    /// </summary>
    internal static uint ResolveEvent(string name)
    {
        switch (name)
        {
            case "IMPLANTREADYSMALL": return AK.EVENTS.IMPLANTREADYSMALL;
            case "HUD_SCAN_COMPLETE_INDICATION": return AK.EVENTS.HUD_SCAN_COMPLETE_INDICATION;
            case "BUTTONGENERICBLIPACTIVATED": return AK.EVENTS.BUTTONGENERICBLIPACTIVATED;
            case "BUTTONGENERICBLIPONE": return AK.EVENTS.BUTTONGENERICBLIPONE;
            case "None": return 0u;
            default: return AK.EVENTS.IMPLANTREADY;
        }
    }

    /// <summary>
    /// Normalises a name from the cue map: names rejected by ReadySoundSymbols.IsSafeSymbol give 0,
    /// otherwise the name is trimmed and upper-cased, so 'play_cl_scan' reaches PLAY_CL_SCAN, the
    /// one event accepted beyond ResolveEvent's list.
    /// </summary>
    internal static uint ResolveNamedEvent(string name)
    {
        if (!ReadySoundSymbols.IsSafeSymbol(name))
        {
            return 0u;
        }
        var upper = name.Trim().ToUpperInvariant();
        if (upper == ReadySoundSymbols.PlayerVoiceScan)
        {
            return AK.EVENTS.PLAY_CL_SCAN;
        }
        return ResolveEvent(upper);
    }

    /// <summary>
    /// Takes the folder of the loaded plugin DLL; Assembly.Location can be empty, and an exception
    /// or a folder that ReadySoundPaths.IsUsableRoot rejects yields null with a warning.
    /// </summary>
    private static string ResolvePluginDirectory()
    {
        string fromAssembly = null;
        try
        {
            var location = typeof(Plugin).Assembly.Location;
            if (!string.IsNullOrEmpty(location))
            {
                fromAssembly = Path.GetDirectoryName(location);
            }
        }
        catch
        {
            fromAssembly = null;
        }

        if (!ReadySoundPaths.IsUsableRoot(fromAssembly))
        {
            Instance?.Log.LogWarning(
                "[sound] the plugin DLL folder is unknown or not absolute; custom sounds are disabled.");
            return null;
        }
        return fromAssembly;
    }
}
