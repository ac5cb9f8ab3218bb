/*
 * Hooks two door-sync methods with Harmony postfixes that feed the alarm-door callout. One postfix
 * fires when a player interacts with a door whose puzzle is already running; the other fires when
 * a door's state moves from alarm-locked to puzzle-activated. Apply attaches each target on its
 * own and folds both outcomes into one status string. Both postfixes swallow every exception and
 * only forward to AlarmDoorCall, which applies its own switch and dedupe, so either route may
 * report the same opening.
 */
using SelroTra.EquipmentTimers.Audio;
using HarmonyLib;
using LevelGeneration;
using System;
using System.Reflection;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Patches;

/// <summary>
/// Attaches the alarm-door call postfixes by hand, so a missing door method is reported
/// instead of failing and the unrelated timer patches stay intact.
/// </summary>
internal static class AlarmDoorCallPatches
{
    /// <summary>
    /// Returns null when both postfixes attached; otherwise it returns a summary such as
    /// "interaction=attached; state=no such method", so a caller can log which route failed while
    /// the timer patches keep working.
    /// </summary>
    internal static string? Apply(Harmony harmony)
    {
        string? interaction = AttachDoorMethod(
            harmony,
            nameof(LG_Door_Sync.AttemptDoorInteraction),
            new Type[]
            {
                typeof(eDoorInteractionType),
                typeof(float),
                typeof(float),
                typeof(Vector3),
                typeof(Agents.Agent)
            },
            nameof(InteractionPostfix));
        string? state = AttachDoorMethod(
            harmony,
            nameof(LG_Door_Sync.OnStateChange),
            new Type[] { typeof(pDoorState), typeof(pDoorState), typeof(bool) },
            nameof(StatePostfix));

        if (interaction == null && state == null)
        {
            return null;
        }

        return (interaction == null ? "interaction=attached" : "interaction=" + interaction) +
            "; " + (state == null ? "state=attached" : "state=" + state);
    }

    private static string? AttachDoorMethod(
        Harmony harmony, string methodName, Type[] signature, string patchName)
    {
        try
        {
            // The exact parameter list selects the overload, and a signature that no longer
            // matches is reported as "no such method".
            MethodInfo? target = AccessTools.Method(typeof(LG_Door_Sync), methodName, signature);
            if (target == null)
            {
                return "no such method";
            }

            MethodInfo? patch = AccessTools.Method(typeof(AlarmDoorCallPatches), patchName);
            if (patch == null)
            {
                return "no such patch";
            }

            harmony.Patch(target, postfix: new HarmonyMethod(patch));
            return null;
        }
        catch (Exception error)
        {
            // Only the exception type name is returned, which keeps the combined status line
            // short.
            return error.GetType().Name;
        }
    }

    private static void InteractionPostfix(LG_Door_Sync __instance, eDoorInteractionType interaction)
    {
        try
        {
            // Only a plain Interact counts; every other interaction type passes through untouched.
            if (interaction != eDoorInteractionType.Interact)
            {
                return;
            }

            if (!IsPuzzleRunning(__instance))
            {
                return;
            }

            AlarmDoorCall.ReportInteraction();
        }
        catch
        {
            // Never let a timing accessory alter native door behavior.
        }
    }

    private static void StatePostfix(
        pDoorState oldState, pDoorState newState, bool isDropinState)
    {
        try
        {
            // States replayed for a drop-in are not a new transition.
            if (isDropinState)
            {
                return;
            }

            // Both flags are passed on unfiltered, and AlarmDoorCall keeps only the pair where the
            // old state was alarm-locked and the new one is puzzle-activated.
            bool wasLockedWithAlarm = oldState.status == eDoorStatus.Open_LockedWithAlarm;
            bool nowActivated = newState.status == eDoorStatus.Open_PuzzleActivated;
            AlarmDoorCall.ReportStateChange(wasLockedWithAlarm, nowActivated);
        }
        catch
        {
            // Never let a timing accessory alter native door behavior.
        }
    }

    private static bool IsPuzzleRunning(LG_Door_Sync door)
    {
        // The status is read after the native interaction has run, so an interaction that has just
        // started the puzzle also counts.
        return door != null &&
            door.GetCurrentSyncState().status == eDoorStatus.Open_PuzzleActivated;
    }
}
