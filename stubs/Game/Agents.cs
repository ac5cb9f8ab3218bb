// Stand-in for the game's Agents types (not the real assembly): the agent base component and the
// modifier lookup. ApplyModifier scales by the multiplier the host set for that agent and modifier
// (none set = unchanged); no game rules.
using System.Collections.Generic;
using UnityEngine;

namespace Agents
{
    public class Agent : MonoBehaviour
    {
    }

    public enum AgentModifier
    {
        ScannerCooldown = 1,
    }

    public static class AgentModifierManager
    {
        // Host-facing: multiplier per (agent, modifier).
        public static readonly Dictionary<(Agent Agent, AgentModifier Modifier), float> Multipliers = new();

        public static float ApplyModifier(Agent agent, AgentModifier modifier, float value)
            => Multipliers.TryGetValue((agent, modifier), out float multiplier) ? value * multiplier : value;
    }
}
