// Stand-in for the game's sound entry points (not the real assembly): nothing plays. CellSound.Post
// and CellSoundPlayer.Post record the event ids they were asked to post so the host can print and
// assert them. OnLevelCleanup (hooked) does nothing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CellSound : MonoBehaviour
{
    public static CellSound Current { get; set; }

    // Recording: every id passed to CellSound.Post, in order.
    public static readonly List<uint> Posted = new();

    public static void Post(uint eventId)
    {
        Posted.Add(eventId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLevelCleanup()
    {
    }
}

public class CellSoundPlayer
{
    // Recording: every (id, isGlobal) passed to this player's Post, in order.
    public readonly List<(uint EventId, bool IsGlobal)> Posted = new();

    public void Post(uint eventId, bool isGlobal)
    {
        Posted.Add((eventId, isGlobal));
    }
}
