/*
 * Pure rules for the cue audience: parsing the setting's text, reading it from the raw config
 * file, and deciding whether a voice line is said on the local voice only.
 */
using System;

namespace SelroTra.EquipmentTimers.Audio;

public static class ReadyCueAudiencePolicy
{
    /// <summary>
    /// Accepts 'LocalOnly' or 'Everyone', ignoring case and surrounding spaces; anything else
    /// gives false with LocalOnly.
    /// </summary>
    public static bool TryParse(string? text, out ReadyCueAudience audience)
    {
        audience = ReadyCueAudience.LocalOnly;
        string value = text == null ? string.Empty : text.Trim();
        if (string.Equals(value, nameof(ReadyCueAudience.LocalOnly), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(value, nameof(ReadyCueAudience.Everyone), StringComparison.OrdinalIgnoreCase))
        {
            audience = ReadyCueAudience.Everyone;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads one audience from ini text the way AlarmDoorCallPolicy.TryReadFlagFromIni reads its
    /// flag: comment lines and section headers are skipped, trailing comments are cut, a value
    /// that does not parse is ignored, and the last valid value wins.
    /// </summary>
    public static bool TryReadFromIni(string? iniText, string key, out ReadyCueAudience audience)
    {
        audience = ReadyCueAudience.LocalOnly;
        if (string.IsNullOrEmpty(iniText))
        {
            return false;
        }

        bool found = false;
        foreach (string rawLine in iniText.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[')
            {
                continue;
            }

            int equals = line.IndexOf('=');
            if (equals <= 0 ||
                !string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string raw = line.Substring(equals + 1);
            int cut = raw.IndexOfAny(new[] { '#', ';' });
            if (cut >= 0)
            {
                raw = raw.Substring(0, cut);
            }

            if (TryParse(raw, out ReadyCueAudience parsed))
            {
                audience = parsed;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// The local voice can speak only for a locally owned player whose voice is alive and set up.
    /// </summary>
    public static bool CanSpeakLocally(bool locallyOwned, bool voiceAlive, bool setup)
    {
        return locallyOwned && voiceAlive && setup;
    }

    /// <summary>
    /// Only a character voice line with the Everyone audience goes to the game's voice system;
    /// every other cue stays on this client.
    /// </summary>
    public static bool PostsVoiceLocally(ReadyCueAudience audience, ReadyCueSource source)
    {
        return audience != ReadyCueAudience.Everyone || source != ReadyCueSource.PlayerVoice;
    }
}
