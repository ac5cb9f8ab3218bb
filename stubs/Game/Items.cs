// Stand-in for the game's global-namespace item types (not the real assembly): Item, ItemEquippable
// and PlayerInventoryBase. Plain holders: every getter/method returns what the host set, with no
// clip, reload or ammo rules. Tools and weapons derive from ItemEquippable (see Gear.cs) so TryCast
// works by real type.
using GameData;
using UnityEngine;

public class Item : MonoBehaviour
{
    public ItemDataBlock ItemDataBlock { get; set; }
}

public class ItemEquippable : Item
{
    // Host-facing: what GetMaxClip / GetCurrentClip / ClipIsFull return.
    public int MaxClip;
    public int CurrentClip;
    public bool ClipFull;

    public int ClipSize { get; set; }
    public bool IsReloading { get; set; }
    public float ReloadTime { get; set; }

    public int GetMaxClip() => MaxClip;
    public int GetCurrentClip() => CurrentClip;
    public bool ClipIsFull() => ClipFull;
}

public class PlayerInventoryBase : MonoBehaviour
{
}
