/*
 * Registers the plugin, binds every General, Layout and Debug setting, and turns them into a
 * shared timer policy and style that the rest of the mod reads through static properties. During
 * Load the plugin folder is resolved first, then the sound player and ready-sound cue map are
 * loaded, and then the policy and style are built. After that the overlay type is injected and
 * mounted, and finally the Harmony patches are applied. Any later setting change rebuilds the
 * policy and style and reloads the cue map. Unload destroys the overlay, which shuts the
 * controller down, and then stops the sound player.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SelroTra.EquipmentTimers.Audio;
using SelroTra.EquipmentTimers.Timers;
using SelroTra.EquipmentTimers.Ui;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SelroTra.EquipmentTimers;

/// <summary>
/// Equipment timers that sit <i>left</i> of the native equipment names.
///
/// Binds the configuration, loads the ready-sound cue map, registers and mounts
/// the injected <see cref="EquipmentTimerOverlay"/> pump and applies the Harmony
/// patches.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Serves as both the BepInPlugin identifier and the Harmony instance id.
    /// </summary>
    private const string Guid = "SelroTra.EquipmentTimers";
    private const string Name = "EquipmentTimers";
    private const string Version = "1.0.9";

    /// <summary>
    /// Assigned at the start of Load, so static helpers reach the logger through ?. and stay silent
    /// if they run before then.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Set to true only after the overlay is mounted and before patching; set back to false in
    /// Unload.
    /// </summary>
    internal static bool Ready;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> ShowMeleeCharge;
    internal static ConfigEntry<bool> ShowReload;
    internal static ConfigEntry<bool> ShowScanner;
    internal static ConfigEntry<bool> PlayReadySound;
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
    /// These defaults are served until Refresh or ReloadReadySounds replaces them.
    /// </summary>
    private static TimerPolicy _policy = TimerPolicy.Default();
    private static TimerStyle _style = TimerStyle.Default;
    private static ReadySoundConfig _readySounds = ReadySoundConfig.Default();
    private static string _pluginDirectory;
    private static EquipmentTimerOverlay _overlay;

    /// <summary>
    /// The log budget is 400 lines with VerboseLog on and 40 otherwise, including before the entry
    /// is bound.
    /// </summary>
    internal static int LogLineBudget => VerboseLog != null && VerboseLog.Value ? 400 : 40;
    internal static TimerPolicy Policy => _policy;
    internal static TimerStyle Style => _style;
    /// <summary>
    /// Resolved again on every read, so a changed ReadySoundEvent takes effect at once; an unbound
    /// entry falls back to IMPLANTREADY.
    /// </summary>
    internal static uint ReadySoundId => ResolveEvent(ReadySoundEvent == null ? "IMPLANTREADY" : ReadySoundEvent.Value);
    internal static ReadySoundConfig ReadySounds => _readySounds;
    internal static string PluginDirectory => _pluginDirectory;
    internal static string ReadySoundConfigPath => ReadySoundPaths.ConfigPath(_pluginDirectory);

    /// <summary>
    /// Falls back to the built-in cues when there is no folder or no file. A file that fails to
    /// parse or throws while being read keeps whatever map was loaded before.
    /// </summary>
    internal static void ReloadReadySounds()
    {
        var path = ReadySoundConfigPath;
        // The path is derived from _pluginDirectory, so both are checked before touching the file
        // system.
        if (string.IsNullOrEmpty(_pluginDirectory) || string.IsNullOrEmpty(path))
        {
            _readySounds = ReadySoundConfig.Default();
            Instance?.Log.LogWarning("[sound] the plugin folder could not be located; custom cues and WAV files are disabled this session.");
            return;
        }

        try
        {
            if (!System.IO.File.Exists(path))
            {
                _readySounds = ReadySoundConfig.Default();
                Instance?.Log.LogInfo($"[sound] no cue map at {path}; using the built-in default cues.");
                return;
            }

            // On a parse failure _readySounds is left unchanged, so a bad edit at runtime does not
            // wipe a working map.
            if (!ReadySoundConfig.TryParse(System.IO.File.ReadAllText(path), out var parsed, out var error))
            {
                Instance?.Log.LogWarning($"[sound] {path} is not usable ({error}); keeping the previous cue map.");
                return;
            }

            _readySounds = parsed;
            Instance?.Log.LogInfo($"[sound] cue map loaded from {path}; cues={parsed.Cues.Count}; default={parsed.Fallback.Source}.");
            // At most six parser warnings are logged; for example, with ten warnings the last four
            // are never shown.
            for (var i = 0; i < parsed.Warnings.Count && i < 6; i++)
                Instance?.Log.LogWarning($"[sound] {parsed.Warnings[i]}");
        }
        catch (System.Exception ex)
        {
            Instance?.Log.LogWarning($"[sound] could not read {path}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Steps depend on order: the directory must exist before the sound player and cue map use it,
    /// and Refresh must run before the overlay starts ticking.
    /// </summary>
    public override void Load()
    {
        Instance = this;

        // Each entry is created with the same default that Refresh falls back to when that entry
        // is null.
        Enabled             = Config.Bind("General", "Enabled", true,
            "Draw the equipment timers. Turning this off hides every label immediately; nothing else changes.");
        ShowMeleeCharge     = Config.Bind("General", "ShowMeleeCharge", true,
            "Show the remaining time until the melee charge-up reaches full damage.");
        ShowReload          = Config.Bind("General", "ShowReload", true,
            "Show the remaining reload time for primary and secondary weapons.");
        ShowScanner         = Config.Bind("General", "ShowScanner", true,
            "Show the BioTracker (enemy scanner) recharge countdown.");
        ShowGlueGun         = Config.Bind("General", "ShowGlueGun", true,
            "Show the GlueGun charge read-out: the native burst shot count and the "
            + "charge time already accumulated, on one line, only while the charge is being held.");
        ShowSentryAmmo      = Config.Bind("General", "ShowSentryAmmo", true,
            "Show the sentry tool read-out: current/cap from your own class-ammo pool "
            + "while the sentry is carried, and the placed sentry's own ammo percentage "
            + "while it is deployed.");
        CustomReadySounds   = Config.Bind("General", "CustomReadySounds", true,
            "Use Assets/Audio/ready-sounds.json to choose the ready cue per timer (native Wwise event, character voice line, or a local .wav). "
            + "'false' ignores the JSON and uses ReadySoundEvent for every cue.");
        PlayReadySound      = Config.Bind("General", "PlayReadySound", true,
            "Play one vanilla Wwise UI event when a timer really completes. Cancels, the first observation and weapon switches never play it.");
        ReadySoundEvent     = Config.Bind("General", "ReadySoundEvent", "IMPLANTREADY",
            new ConfigDescription("Vanilla Wwise event used for the one-shot ready cue. 'None' disables the sound without touching the green READY label.",
                new AcceptableValueList<string>("IMPLANTREADY", "IMPLANTREADYSMALL",
                    "HUD_SCAN_COMPLETE_INDICATION", "BUTTONGENERICBLIPACTIVATED", "BUTTONGENERICBLIPONE", "None")));
        ReadyHoldSeconds    = Config.Bind("General", "ReadyHoldSeconds", 0.6f,
            new ConfigDescription("How long the green READY label stays after a real completion. Clamped to 0.2-3 seconds.",
                new AcceptableValueRange<float>(0.2f, 3f)));
        OverrunGraceSeconds = Config.Bind("General", "OverrunGraceSeconds", 2.5f,
            new ConfigDescription("If the native action is still running this long after the countdown hit zero, the label is dropped silently instead "
                + "of claiming success. Clamped to 0.5-10 seconds.",
                new AcceptableValueRange<float>(0.5f, 10f)));

        GapRatio       = Config.Bind("Layout", "GapRatio", 0.22f,
            new ConfigDescription("Gap between the timer and the native equipment name, as a fraction of the native font size. Clamped to 0.02-1.5.",
                new AcceptableValueRange<float>(0.02f, 1.5f)));
        MinGap         = Config.Bind("Layout", "MinGap", 2f,
            new ConfigDescription("Lower clamp for that gap, in canvas units.",
                new AcceptableValueRange<float>(0f, 40f)));
        MaxGap         = Config.Bind("Layout", "MaxGap", 40f,
            new ConfigDescription("Upper clamp for that gap, in canvas units.",
                new AcceptableValueRange<float>(2f, 200f)));
        LabelWidthRatio = Config.Bind("Layout", "LabelWidthRatio", 4f,
            new ConfigDescription("Width of the timer box, as a multiple of the native font size. The text is left-aligned on the shared column, and the whole column (widest label + this gap) stays left of every native name. Clamped to 1.5-12.",
                new AcceptableValueRange<float>(1.5f, 12f)));
        MinLabelWidth  = Config.Bind("Layout", "MinLabelWidth", 24f,
            new ConfigDescription("Lower clamp for that width, in canvas units.",
                new AcceptableValueRange<float>(8f, 200f)));
        ReadyColor     = Config.Bind("Layout", "ReadyColor", "#6BF25A",
            "Colour of the READY label. Accepts #RRGGBB or 'r,g,b' (0-1 or 0-255).");
        NeutralAlpha   = Config.Bind("Layout", "NeutralAlpha", 0.92f,
            new ConfigDescription("Opacity of the neutral countdown; it always inherits the native name colour.",
                new AcceptableValueRange<float>(0.2f, 1f)));
        VerboseLog     = Config.Bind("Debug", "VerboseLog", false,
            "Raise the bounded log budget from 40 to 400 lines. The plugin still never logs per frame.");

        // A null result disables the custom cues and WAV files, as reported by ReloadReadySounds.
        _pluginDirectory = ResolvePluginDirectory();
        ReadySoundPlayer.Initialize(_pluginDirectory);
        ReloadReadySounds();

        // Any change to any setting both rebuilds the policy and style and rereads the cue file
        // from disk.
        Config.SettingChanged += (_, _) => { Refresh(); ReloadReadySounds(); };
        // This explicit call makes Policy and Style reflect the bound values before the first
        // frame.
        Refresh();

        // Injected pump component plus its mount.
        ClassInjector.RegisterTypeInIl2Cpp<EquipmentTimerOverlay>();
        MountOverlay();

        Ready = true;

        // Stays 0 if PatchAll throws, so the load line reports FAILED; the overlay is still
        // mounted and Ready stays true.
        var patched = 0;
        try
        {
            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            patched = harmony.GetPatchedMethods() == null ? 0 : 1;
        }
        catch (System.Exception ex)
        {
            Log.LogWarning($"Harmony patching failed; timers stay disabled this session: {ex.Message}");
        }

        Log.LogInfo(
            $"{Name} {Version} loaded; read-only HUD labels left of the native equipment names; "
            + $"enabled={Enabled.Value}; melee={ShowMeleeCharge.Value}; reload={ShowReload.Value}; scanner={ShowScanner.Value}; "
            + $"sentry={ShowSentryAmmo.Value}; readySound={ReadySoundEvent.Value}; customCues={CustomReadySounds.Value}; "
            + $"hold={ReadyHoldSeconds.Value:0.00}s; patches={(patched > 0 ? "applied" : "FAILED")}.");
    }

    /// <summary>
    /// HasOverlay guards against adding a second pump on a repeated call. A failed add leaves
    /// _overlay null and only logs a warning.
    /// </summary>
    private void MountOverlay()
    {
        if (HasOverlay()) return;
        try
        {
            _overlay = AddComponent<EquipmentTimerOverlay>();
            if (_overlay == null)
                Log.LogWarning("[hud] the injected pump could not be added; no label will be drawn this session.");
        }
        catch (System.Exception ex)
        {
            _overlay = null;
            Log.LogWarning($"[hud] mounting the injected pump failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// The comparisons use UnityEngine.Object equality, which also reports a destroyed native
    /// object as null. The try returns false if that check throws.
    /// </summary>
    private static bool HasOverlay()
    {
        var overlay = _overlay;
        if (overlay == null) return false;
        try { return overlay != null; }
        catch { return false; }
    }

    /// <summary>
    /// Destroying the overlay runs its OnDestroy, which shuts down TimerController. The field and
    /// Ready are cleared even if Destroy throws.
    /// </summary>
    public override bool Unload()
    {
        try
        {
            if (HasOverlay()) UnityEngine.Object.Destroy(_overlay);
        }
        catch (System.Exception ex)
        {
            Log?.LogWarning($"[hud] unmounting the injected pump failed: {ex.GetType().Name}");
        }
        _overlay = null;
        Ready = false;
        // Shutdown errors are swallowed so that Unload always returns true.
        try { ReadySoundPlayer.Shutdown(); }
        catch { }
        return true;
    }

    /// <summary>
    /// Rebuilds both snapshots from the current entries, using the Bind defaults for any entry that
    /// is still null.
    /// </summary>
    internal static void Refresh()
    {
        // The last three arguments are fixed values that no setting changes.
        _policy = TimerPolicy.Sanitized(
            ReadyHoldSeconds == null ? 0.6f : ReadyHoldSeconds.Value,
            OverrunGraceSeconds == null ? 2.5f : OverrunGraceSeconds.Value,
            true, "READY", 1);

        // An unparsable colour string such as "green" falls back to TimerColor.DefaultReady
        // instead of failing.
        if (ReadyColor == null || !TimerColor.TryParse(ReadyColor.Value, out var ready))
            ready = TimerColor.DefaultReady;

        _style = new TimerStyle(
            GapRatio == null ? 0.22f : GapRatio.Value,
            MinGap == null ? 2f : MinGap.Value,
            MaxGap == null ? 40f : MaxGap.Value,
            LabelWidthRatio == null ? 4f : LabelWidthRatio.Value,
            MinLabelWidth == null ? 24f : MinLabelWidth.Value,
            new Color(ready.R, ready.G, ready.B, 1f),
            NeutralAlpha == null ? 0.92f : NeutralAlpha.Value);
    }

    /// <summary>
    /// An unbound entry counts as shown, while any kind not listed here is never shown.
    /// </summary>
    internal static bool KindEnabled(TimerKind kind) => kind switch
    {
        TimerKind.MeleeCharge => ShowMeleeCharge == null || ShowMeleeCharge.Value,
        TimerKind.Reload => ShowReload == null || ShowReload.Value,
        TimerKind.ScannerRecharge => ShowScanner == null || ShowScanner.Value,
        TimerKind.GlueGunCharge => ShowGlueGun == null || ShowGlueGun.Value,
        TimerKind.SentryAmmo => ShowSentryAmmo == null || ShowSentryAmmo.Value,
        _ => false,
    };

    /// <summary>
    /// The match is exact and case-sensitive. "None" gives 0, meaning no event, and any other
    /// unknown string, including IMPLANTREADY itself, gives IMPLANTREADY.
    /// </summary>
    internal static uint ResolveEvent(string name) => name switch
    {
        "IMPLANTREADYSMALL" => AK.EVENTS.IMPLANTREADYSMALL,
        "HUD_SCAN_COMPLETE_INDICATION" => AK.EVENTS.HUD_SCAN_COMPLETE_INDICATION,
        "BUTTONGENERICBLIPACTIVATED" => AK.EVENTS.BUTTONGENERICBLIPACTIVATED,
        "BUTTONGENERICBLIPONE" => AK.EVENTS.BUTTONGENERICBLIPONE,
        "None" => 0u,
        _ => AK.EVENTS.IMPLANTREADY
    };

    /// <summary>
    /// Resolves a cue JSON event name. Names rejected by the safe-symbol check
    /// resolve to no event; <c>PLAY_CL_SCAN</c> is accepted in addition to the
    /// names known to <see cref="ResolveEvent"/>.
    /// </summary>
    internal static uint ResolveNamedEvent(string name)
    {
        if (!ReadySoundSymbols.IsSafeSymbol(name)) return 0;
        // Names are trimmed and upper-cased before matching, so " play_cl_scan " resolves to
        // PLAY_CL_SCAN.
        if (name.Trim().ToUpperInvariant() == "PLAY_CL_SCAN") return AK.EVENTS.PLAY_CL_SCAN;
        return ResolveEvent(name.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Returns the folder of the plugin assembly, or null when the location is empty, throws, or is
    /// rejected by ReadySoundPaths.IsUsableRoot.
    /// </summary>
    private static string ResolvePluginDirectory()
    {
        string raw = null;
        try
        {
            var location = typeof(Plugin).Assembly.Location;
            // Location can be empty, for example for an assembly loaded from bytes; raw then stays
            // null and is rejected below.
            if (!string.IsNullOrEmpty(location)) raw = System.IO.Path.GetDirectoryName(location);
        }
        catch
        {
            raw = null;
        }

        if (!ReadySoundPaths.IsUsableRoot(raw))
        {
            Instance?.Log.LogWarning("[sound] the plugin DLL folder is unknown or not absolute; custom sounds are disabled.");
            return null;
        }
        return raw;
    }
}
