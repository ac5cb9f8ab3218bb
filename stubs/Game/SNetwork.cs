// Stand-in for the game's SNetwork types (not the real assembly): a session player is a plain
// wrapper whose lookup id stays 0.
using Il2CppInterop.Runtime.InteropTypes;

namespace SNetwork
{
    public class SNet_Player : Il2CppObjectBase
    {
        public ulong Lookup { get; }
    }
}
