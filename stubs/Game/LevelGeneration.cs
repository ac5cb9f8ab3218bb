// Stand-in for the game's LevelGeneration door sync (not the real assembly): the host sets the
// door's sync state and calls the two hooked methods. OnStateChange stores the new state as the
// current one; AttemptDoorInteraction does nothing. No door logic runs.
using System.Runtime.CompilerServices;
using Agents;
using UnityEngine;

namespace LevelGeneration
{
    public enum eDoorInteractionType
    {
        Interact = 1,
    }

    public enum eDoorStatus
    {
        None = 0,
        Open_LockedWithAlarm = 3,
        Open_PuzzleActivated = 4,
    }

    public struct pDoorState
    {
        public eDoorStatus status;
    }

    public class LG_Door_Sync : MonoBehaviour
    {
        // Host-facing: what GetCurrentSyncState returns.
        public pDoorState CurrentSyncState;

        public pDoorState GetCurrentSyncState() => CurrentSyncState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptDoorInteraction(eDoorInteractionType interaction, float timer, float delay,
            Vector3 position, Agent sourceAgent)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pDoorState oldState, pDoorState newState, bool isDropinState)
        {
            CurrentSyncState = newState;
        }
    }
}
