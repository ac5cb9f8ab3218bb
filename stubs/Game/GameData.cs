// Stand-in for the game's GameData blocks (not the real assembly): plain data the host fills in.
using Player;

namespace GameData
{
    public class ItemDataBlock
    {
        public InventorySlot inventorySlot;
    }
}
