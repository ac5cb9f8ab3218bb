/*
 * Pins the pure rules behind the ready cue, the alarm-door call and the ready-sound JSON config,
 * each called directly with no game world. The two policies read settings from raw INI text, where
 * key case is ignored, comment lines and trailing comments are cut, and the last valid line wins;
 * with nothing valid they return false and a fixed fallback. ReadySoundConfig.TryParse sits on
 * MiniJson and reports problems inside a document as warnings while still parsing, refusing a root
 * that is not an object.
 */
using SelroTra.EquipmentTimers.Audio;
using Xunit;

namespace EquipmentTimers.Tests;

/// <summary>
/// Audience parsing and the two yes/no rules that decide whether a ready line is played locally.
/// </summary>
public class ReadyCueAudienceRulesTests
{
    [Theory]
    [InlineData("  everyone ", true, ReadyCueAudience.Everyone)]
    [InlineData("LOCALONLY", true, ReadyCueAudience.LocalOnly)]
    [InlineData("all", false, ReadyCueAudience.LocalOnly)]
    public void TryParse_IgnoresCaseAndSpaces_RefusesUnknown(string text, bool ok, ReadyCueAudience expected)
    {
        // Parsing trims spaces and ignores case; for the unknown "all" the out value is still
        // LocalOnly.
        Assert.Equal(ok, ReadyCueAudiencePolicy.TryParse(text, out var audience));
        Assert.Equal(expected, audience);
    }

    [Fact]
    public void TryReadFromIni_LastValidWins_TrailingCommentCut_InvalidIgnored()
    {
        // The "#" line is a comment, the lower-case key still matches, "; say it to all" is cut
        // off, and the later invalid "nobody" is skipped, so Everyone wins.
        const string ini = "[Audio]\r\n# ReadyCueAudience = LocalOnly\r\nReadyCueAudience = LocalOnly\r\n" +
                           "readycueaudience = Everyone ; say it to all\r\nReadyCueAudience = nobody\r\n";

        Assert.True(ReadyCueAudiencePolicy.TryReadFromIni(ini, "ReadyCueAudience", out var audience));
        Assert.Equal(ReadyCueAudience.Everyone, audience);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Other = Everyone\nReadyCueAudience = maybe")]
    public void TryReadFromIni_NoValidValue_FalseWithLocalOnly(string ini)
    {
        // A null document and one whose only matching line is invalid both return false with
        // LocalOnly.
        Assert.False(ReadyCueAudiencePolicy.TryReadFromIni(ini, "ReadyCueAudience", out var audience));
        Assert.Equal(ReadyCueAudience.LocalOnly, audience);
    }

    [Theory]
    [InlineData(ReadyCueAudience.Everyone, ReadyCueSource.PlayerVoice, false)]
    [InlineData(ReadyCueAudience.Everyone, ReadyCueSource.WavFile, true)]
    [InlineData(ReadyCueAudience.LocalOnly, ReadyCueSource.PlayerVoice, true)]
    public void PostsVoiceLocally_OnlyEveryoneVoiceLineGoesToGame(ReadyCueAudience audience, ReadyCueSource source, bool expected)
    {
        // Only Everyone with PlayerVoice is not posted locally; a wav file under Everyone and a
        // voice line under LocalOnly both are.
        Assert.Equal(expected, ReadyCueAudiencePolicy.PostsVoiceLocally(audience, source));
    }

    [Theory]
    [InlineData(true, true, true, true)]
    [InlineData(false, true, true, false)]
    [InlineData(true, false, true, false)]
    [InlineData(true, true, false, false)]
    public void CanSpeakLocally_NeedsOwnedAliveAndSetUp(bool owned, bool alive, bool setup, bool expected)
    {
        // Owned, alive and set up must all be true; each one false on its own gives false.
        Assert.Equal(expected, ReadyCueAudiencePolicy.CanSpeakLocally(owned, alive, setup));
    }
}

/// <summary>
/// Flag reading from INI text, the locked-to-activated test and the repeat window for the
/// alarm-door call.
/// </summary>
public class AlarmDoorCallRulesTests
{
    [Fact]
    public void TryReadFlag_LastValidWins_InvalidIgnored()
    {
        // The ";" line is a comment, "False" under the lower-case key is valid, and "yes" is not a
        // valid flag, so the last valid value is false.
        const string ini = "[General]\r\n; AlarmDoorCall = true\r\nalarmdoorcall = False\r\nAlarmDoorCall = yes\r\n";

        Assert.True(AlarmDoorCallPolicy.TryReadFlagFromIni(ini, AlarmDoorCallPolicy.FlagKey, out bool value));
        Assert.False(value);
    }

    [Theory]
    [InlineData("AlarmDoorCall = False ; off")]
    [InlineData("AlarmDoorCall = False # off")]
    [InlineData("AlarmDoorCall = False # a;b")]
    public void TryReadFlag_CutsAtFirstCommentMark(string ini)
    {
        // Text is cut at the first comment mark, so in "# a;b" the later ";" changes nothing and
        // False remains.
        Assert.True(AlarmDoorCallPolicy.TryReadFlagFromIni(ini, AlarmDoorCallPolicy.FlagKey, out bool value));
        Assert.False(value);
    }

    [Theory]
    [InlineData("")]
    [InlineData("AlarmDoorCall = 0\nOther = false")]
    public void TryReadFlag_NothingValid_FalseAndSwitchOn(string ini)
    {
        // An empty file, or one whose only value is "0", returns false with the switch reading as
        // on.
        Assert.False(AlarmDoorCallPolicy.TryReadFlagFromIni(ini, AlarmDoorCallPolicy.FlagKey, out bool value));
        Assert.True(value);
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void IsAlarmDoorOpened_OnlyLockedToActivated(bool wasLocked, bool nowActivated, bool expected)
    {
        // Only a door that was locked and is now activated counts as opened.
        Assert.Equal(expected, AlarmDoorCallPolicy.IsAlarmDoorOpened(wasLocked, nowActivated));
    }

    [Theory]
    [InlineData(10f, 12.5f, 3f, false)]
    [InlineData(10f, 13f, 3f, true)]
    [InlineData(-1f, 0f, 3f, true)]
    [InlineData(10f, 10.1f, 0f, true)]
    public void PassesDedupe_WindowBoundaryFirstCallAndDisabled(float last, float now, float window, bool expected)
    {
        // Last 10, now 12.5, window 3 leaves a 2.5-second gap, refused; at 13 the gap equals 3 and
        // passes; a last of -1 passes as a first call; a window of 0 lets every call through.
        Assert.Equal(expected, AlarmDoorCallPolicy.PassesDedupe(last, now, window));
    }
}

/// <summary>
/// ReadySoundConfig parsing: how each cue's type, file, volume and event are checked, and when an
/// entry falls back.
/// </summary>
public class ReadySoundConfigRulesTests
{
    private static ReadySoundConfig Parse(string json)
    {
        // The parser's error text becomes the failure message if parsing is refused.
        Assert.True(ReadySoundConfig.TryParse(json, out var config, out var error), error);
        return config;
    }

    [Fact]
    public void MiniJson_EmptyAndInvalid_GiveReasons()
    {
        // Whitespace alone counts as empty; a cut-off object fails with an "invalid JSON: " reason
        // and a null root.
        Assert.False(MiniJson.TryParse("  ", out _, out var empty));
        Assert.Equal("the document is empty.", empty);
        Assert.False(MiniJson.TryParse("{\"a\":", out var root, out var invalid));
        Assert.Null(root);
        Assert.StartsWith("invalid JSON: ", invalid);
    }

    [Fact]
    public void MiniJson_DuplicateKey_LastWins()
    {
        // With a repeated key the later value replaces the earlier one.
        Assert.True(MiniJson.TryParse("{\"a\":\"one\",\"a\":\"two\"}", out var root, out _));
        Assert.True(root.TryGet("a", out var a));
        Assert.Equal("two", a.AsString());
    }

    [Fact]
    public void TryParse_NonObjectRoot_Refused()
    {
        // An array root is refused outright, with a null config.
        Assert.False(ReadySoundConfig.TryParse("[1,2]", out var config, out var error));
        Assert.Null(config);
        Assert.Equal("the document root must be an object.", error);
    }

    [Fact]
    public void TryParse_CueNamesTrimmedAndLowered_LaterDuplicateWins()
    {
        // " Melee " is trimmed and lowered to "melee" and, coming later, replaces the "none"
        // entry; the blank name is dropped with a warning.
        var config = Parse("{\"cues\":{\"melee\":{\"type\":\"none\"},\"  Melee \":{\"type\":\"native\"},\" \":{\"type\":\"off\"}}}");

        Assert.Equal(ReadyCueSource.Native, config.For("melee").Source);
        Assert.Contains("a cue entry has an empty name and was ignored.", config.Warnings);
    }

    [Theory]
    [InlineData("{\"cues\":[]}", "'cues' must be an object; every cue keeps the default sound.")]
    [InlineData("{}", "no 'cues' object; every cue keeps the default sound.")]
    public void TryParse_CuesMissingOrNotObject_WarnsButParses(string json, string warning)
    {
        // Both shapes still parse, each leaving one warning, and the weapon cue falls back to
        // Native.
        var config = Parse(json);

        Assert.Equal(new[] { warning }, config.Warnings);
        Assert.Equal(ReadyCueSource.Native, config.For(ReadySoundConfig.CueWeapon).Source);
    }

    [Fact]
    public void TryParse_UnknownType_WarnsAndKeepsFallback()
    {
        // The unknown "Beep" gives two warnings and no explicit entry, so For returns the
        // fallback, here the "silent" default, which reads as None.
        var config = Parse("{\"default\":{\"type\":\"silent\"},\"cues\":{\"weapon\":{\"type\":\"Beep\"}}}");

        Assert.Equal(new[] { "cue 'weapon' uses the unknown type 'Beep'.", "cue 'weapon' is not usable; it keeps the default sound." },
            config.Warnings);
        Assert.False(config.TryGetExplicit("weapon", out _));
        Assert.Equal(ReadyCueSource.None, config.For("weapon").Source);
    }

    [Fact]
    public void TryParse_UnusableDefault_KeepsNative()
    {
        // A numeric type makes the default unusable, so the fallback stays Native with one
        // warning.
        var config = Parse("{\"default\":{\"type\":7},\"cues\":{}}");

        Assert.Equal(ReadyCueSource.Native, config.Fallback.Source);
        Assert.Equal(new[] { "'default' is not a usable cue; keeping the native event." }, config.Warnings);
    }

    [Fact]
    public void TryParse_BadWavPath_Warns()
    {
        // A path climbing out with ".." is refused with a warning and leaves no explicit entry.
        var config = Parse("{\"cues\":{\"melee\":{\"type\":\"wav\",\"file\":\"../up.wav\"}}}");

        Assert.Equal("cue 'melee' has an unusable file path (relative traversal is not allowed).", config.Warnings[0]);
        Assert.False(config.TryGetExplicit("melee", out _));
    }

    [Theory]
    [InlineData("2", 1f)]
    [InlineData("-0.5", 0f)]
    [InlineData("0.25", 0.25f)]
    public void TryParse_WavVolumeClamped_PathNormalized(string volume, float expected)
    {
        // "file" maps to WavFile; the path is trimmed and its backslash becomes "/"; volume is
        // clamped to 0..1, so 2 gives 1, -0.5 gives 0 and 0.25 stays.
        var config = Parse("{\"cues\":{\"melee\":{\"type\":\"file\",\"file\":\" sub\\\\ding.wav \",\"volume\":" + volume + "}}}");

        var entry = config.For("melee");
        Assert.Equal(ReadyCueSource.WavFile, entry.Source);
        Assert.Equal("sub/ding.wav", entry.WavFile);
        Assert.Equal(expected, entry.Volume);
        Assert.Empty(config.Warnings);
    }

    [Fact]
    public void TryParse_NonNumericVolume_WarnsAndUsesOne()
    {
        // A string volume warns and falls back to 1.
        var config = Parse("{\"cues\":{\"scanner\":{\"type\":\"event\",\"event\":\"IMPLANTREADY\",\"volume\":\"loud\"}}}");

        Assert.Equal(1f, config.For("scanner").Volume);
        Assert.Equal(new[] { "cue 'scanner' has a non-numeric volume; using 1.0." }, config.Warnings);
    }

    [Fact]
    public void TryParse_EventAndVoiceSymbols_UpperCased_UnlistedRefused()
    {
        // Event names are trimmed and upper-cased, "wwise" and "voice" are accepted types, and
        // PLAY_CL_BOOM is not a listed symbol, so the melee entry is refused.
        var config = Parse("{\"cues\":{\"weapon\":{\"type\":\"wwise\",\"event\":\" implantready \"}," +
                           "\"scanner\":{\"type\":\"voice\",\"event\":\"play_cl_scan\"}," +
                           "\"melee\":{\"type\":\"event\",\"event\":\"PLAY_CL_BOOM\"}}}");

        Assert.Equal(ReadyCueSource.WwiseEvent, config.For("weapon").Source);
        Assert.Equal("IMPLANTREADY", config.For("weapon").EventName);
        Assert.Equal(ReadyCueSource.PlayerVoice, config.For("scanner").Source);
        Assert.Equal("PLAY_CL_SCAN", config.For("scanner").EventName);
        Assert.False(config.TryGetExplicit("melee", out _));
    }

    [Theory]
    [InlineData(" hud_scan_complete_indication ", true)]
    [InlineData("PLAY_CL_BOOM", false)]
    [InlineData("IMPLANT-READY", false)]
    [InlineData("  ", false)]
    public void IsSafeSymbol_ListedShapeOnly(string symbol, bool expected)
    {
        // A symbol must be listed and match after trimming, in either case; a dashed or blank one
        // fails.
        Assert.Equal(expected, ReadySoundSymbols.IsSafeSymbol(symbol));
    }

    [Fact]
    public void Default_WeaponMeleeNative_ScannerVoiceScan()
    {
        // The built-in default makes weapon, melee and glue Native and the scanner the
        // PlayerVoiceScan voice line; "Weapon" shows cue names match regardless of case.
        var config = ReadySoundConfig.Default();

        Assert.Equal(ReadyCueSource.Native, config.For("Weapon").Source);
        Assert.Equal(ReadyCueSource.Native, config.For(ReadySoundConfig.CueMelee).Source);
        Assert.Equal(ReadyCueSource.PlayerVoice, config.For(ReadySoundConfig.CueScanner).Source);
        Assert.Equal(ReadySoundSymbols.PlayerVoiceScan, config.For(ReadySoundConfig.CueScanner).EventName);
        Assert.Equal(ReadyCueSource.Native, config.For("glue").Source);
        Assert.Empty(config.Warnings);
    }
}
