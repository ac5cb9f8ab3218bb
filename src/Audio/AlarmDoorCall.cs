/*
 * Turns reports from the two door patches into at most one spoken line per dedupe window. The
 * state route first checks the alarm-door transition. Both routes then share Report, which checks
 * the plugin switch and the three-second dedupe, and then asks CharacterVoice to speak to the
 * configured audience. The last call time is the only shared state, and Reset returns it to the
 * no-call value.
 */
using SelroTra.EquipmentTimers.Ui;
using Player;
using System;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Audio;

internal static class AlarmDoorCall
{
    /// <summary>
    /// The value -1 means no call yet, and PassesDedupe always lets that through.
    /// </summary>
    private static float _lastCallTime = -1f;

    internal static void ReportStateChange(bool wasLockedWithAlarm, bool nowPuzzleActivated)
    {
        if (!AlarmDoorCallPolicy.IsAlarmDoorOpened(wasLockedWithAlarm, nowPuzzleActivated))
        {
            return;
        }

        Report("state");
    }

    internal static void ReportInteraction()
    {
        Report("interaction");
    }

    private static void Report(string route)
    {
        try
        {
            if (!Plugin.AlarmDoorCallEnabled)
            {
                return;
            }

            float invokedAt = Time.time;
            if (!AlarmDoorCallPolicy.PassesDedupe(_lastCallTime, invokedAt,
                AlarmDoorCallPolicy.DedupeSeconds))
            {
                return;
            }

            PlayerAgent? player = TimerController.LocalPlayer;
            uint eventId = Plugin.AlarmDoorCallEventId;
            ReadyCueAudience audience = Plugin.AlarmDoorAudience;

            // Consume the trigger before touching the game voice layer.
            _lastCallTime = invokedAt;

            // Because the time was already stored, a failed attempt also blocks retries for the
            // rest of the window, and its warning is further limited by
            // ReadySoundPlayer.ShouldWarn for each audience.
            if (CharacterVoice.TrySpeak(player, eventId, audience, out string failure))
            {
                Plugin.Instance?.Log.LogInfo(
                    "[call] alarm door opened (" + route + "); '" + AlarmDoorCallPolicy.OnMeSymbol +
                    "' spoken (" + audience + ").");
            }
            else if (ReadySoundPlayer.ShouldWarn("alarmvoice:" + audience))
            {
                Plugin.Instance?.Log.LogWarning(
                    "[call] the alarm-door line was not spoken (" + route + "); " + failure + ".");
            }
        }
        catch (Exception error)
        {
            // The logging call is wrapped again, so an error while logging cannot escape the
            // postfix.
            try
            {
                Plugin.Instance?.Log.LogWarning(
                    "[call] alarm-door call failed: " + error.GetType().Name);
            }
            catch
            {
                // Logging is diagnostic infrastructure; patch teardown must not fault.
            }
        }
    }

    internal static void Reset()
    {
        _lastCallTime = -1f;
    }
}
