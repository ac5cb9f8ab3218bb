/*
 * Pure rules that the alarm-door call relies on: the transition test, the time-based dedupe, and a
 * small INI reader for the on/off flag. It also holds the key and event names used in
 * configuration and logs.
 */
using System;

namespace SelroTra.EquipmentTimers.Audio;

/// <summary>
/// Pure rules for the one-shot "alarm door opened" call, kept free of game references so
/// they are testable off the game thread.
/// </summary>
public static class AlarmDoorCallPolicy
{
    /// <summary>INI key for the call audience.</summary>
    public const string AudienceKey = "AlarmDoorCallAudience";

    /// <summary>INI key for the master switch (default on).</summary>
    public const string FlagKey = "AlarmDoorCall";

    /// <summary>Name of the spoken voice event, used in log lines.</summary>
    public const string OnMeSymbol = "PLAY_CL_ONME";

    /// <summary>Hard floor between two spoken lines, regardless of other gates.</summary>
    public const float DedupeSeconds = 3f;

    /// <summary>True for the one transition that opens an alarm door.</summary>
    public static bool IsAlarmDoorOpened(bool wasLockedWithAlarm, bool nowPuzzleActivated)
    {
        return wasLockedWithAlarm && nowPuzzleActivated;
    }

    /// <summary>
    /// True when at least <paramref name="windowSeconds"/> have elapsed since the previous
    /// call. A non-positive window disables the floor; a negative last time means no call yet.
    /// </summary>
    public static bool PassesDedupe(float lastCallSeconds, float nowSeconds,
        float windowSeconds)
    {
        if (windowSeconds <= 0f)
        {
            return true;
        }

        if (lastCallSeconds < 0f)
        {
            return true;
        }

        // Example: with the last call at 10.0 and a 3 s window, now 12.5 gives false, and from
        // 13.0 onward the result is true.
        return nowSeconds - lastCallSeconds >= windowSeconds;
    }

    /// <summary>
    /// Parses one boolean from ini text. Comment lines and section headers are skipped,
    /// trailing comments are cut, and the last valid value wins.
    /// </summary>
    public static bool TryReadFlagFromIni(string? iniText, string key, out bool value)
    {
        // The value defaults to true, so a caller that ignores the false return gets the switch
        // on.
        value = true;
        if (string.IsNullOrEmpty(iniText))
        {
            return false;
        }

        bool found = false;
        // Splitting only on newlines leaves a carriage return on Windows-style lines, and Trim
        // removes it.
        string[] lines = iniText.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[')
            {
                continue;
            }

            int equals = line.IndexOf('=');
            // The key match ignores case and surrounding spaces, and a line that starts with '='
            // has no key and is skipped.
            if (equals <= 0 ||
                !string.Equals(line.Substring(0, equals).Trim(), key,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string raw = line.Substring(equals + 1);
            int valueComment = raw.IndexOf('#');
            int valueSemicolon = raw.IndexOf(';');
            // The value is cut at whichever of '#' or ';' comes first, so "AlarmDoorCall = False ;
            // off" reads false.
            int valueCut = valueComment < 0 ? valueSemicolon
                : valueSemicolon < 0 ? valueComment : Math.Min(valueComment, valueSemicolon);
            if (valueCut >= 0)
            {
                raw = raw.Substring(0, valueCut);
            }

            raw = raw.Trim();
            // Any other value, such as 1 or yes, is ignored, which leaves an earlier valid value
            // in place.
            if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                found = true;
            }
            else if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase))
            {
                value = false;
                found = true;
            }
        }

        // Returns false when no line gave a valid value, with the value left true.
        return found;
    }
}
