/*
 * Speaks a voice event for the local player through one of two routes, chosen by audience. The
 * local route calls SayLine on the player's own voice after checking ownership, liveness and
 * setup. The Everyone route hands the character ID and event to PlayerVoiceManager.WantToSay. Both
 * routes first reject an event id of zero and a missing or dead player. Every rejection or caught
 * exception is reported through failure, with exceptions given as their type name.
 */
using System;
using Player;
using SNetwork;
using UnityEngine;
using SelroTra.EquipmentTimers.Ui;

namespace SelroTra.EquipmentTimers.Audio;

public static class CharacterVoice
{
    /// <summary>
    /// Speaks a voice event for the local player's character, either only locally or for
    /// every player in the session.
    /// </summary>
    public static bool TrySpeak(PlayerAgent? player, uint eventId,
        ReadyCueAudience audience, out string failure)
    {
        // Any audience other than Everyone takes the local route.
        if (audience == ReadyCueAudience.Everyone)
        {
            return TrySpeakToEveryone(player, eventId, out failure);
        }

        return TrySpeakLocally(player, eventId, out failure);
    }

    /// <summary>
    /// Speaks on the local player's own PlayerVoice only, after checking that the voice is
    /// alive and set up.
    /// </summary>
    public static bool TrySpeakLocally(PlayerAgent? player, uint eventId,
        out string failure)
    {
        // The failure text starts as the zero-id reason, so the first early return needs no
        // assignment of its own.
        failure = "no event id";
        if (eventId == 0)
        {
            return false;
        }

        if (!IsUsable(player))
        {
            failure = "no local player";
            return false;
        }

        try
        {
            PlayerVoice voice = player!.Voice;
            bool locallyOwned = player!.IsLocallyOwned;
            bool voiceAlive = TimerSlotRow.IsAlive(voice);
            bool setup = voiceAlive && voice.m_isSetup;
            if (!ReadyCueAudiencePolicy.CanSpeakLocally(locallyOwned, voiceAlive, setup))
            {
                // The failure text lists all three checks, for example "owned=True; voice=True;
                // setup=False".
                failure = "owned=" + locallyOwned +
                    "; voice=" + voiceAlive + "; setup=" + setup;
                return false;
            }

            // Environment.TickCount is reinterpreted as unsigned without overflow checking, so a
            // negative tick count wraps to a large value instead of throwing.
            uint tick = unchecked((uint)Environment.TickCount);

            voice.SayLine(eventId, tick, 0, 0, 0);
            failure = null;
            return true;
        }
        catch (Exception error)
        {
            failure = error.GetType().Name;
            return false;
        }
    }

    public static bool TrySpeakToEveryone(PlayerAgent? player, uint eventId,
        out string failure)
    {
        failure = "no event id";
        if (eventId == 0)
        {
            return false;
        }

        if (!IsUsable(player))
        {
            failure = "no local player";
            return false;
        }

        try
        {
            // Only a locally owned agent may request the synchronized line.
            if (!player!.IsLocallyOwned)
            {
                failure = "not locally owned";
                return false;
            }

            // The voice manager synchronizes the line so every player hears it.
            Player.PlayerVoiceManager.WantToSay(player.CharacterID, eventId);
            failure = null;
            return true;
        }
        catch (Exception error)
        {
            failure = error.GetType().Name;
            return false;
        }
    }

    private static bool IsUsable(PlayerAgent? player)
    {
        return player != null && TimerSlotRow.IsAlive(player);
    }
}
