// Stand-in for the game's CellMenu map page (not the real assembly): the host sets Current and the
// per-player inventory rows it shows. OnDisable (hooked) does nothing.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CellMenu
{
    public class CM_PageMap : MonoBehaviour
    {
        public static CM_PageMap Current { get; set; }

        public Il2CppReferenceArray<PUI_Inventory> m_inventory;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable()
        {
        }
    }
}
