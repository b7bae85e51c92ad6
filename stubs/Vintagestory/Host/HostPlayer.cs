// Stand-in for the Vintage Story game's players: one joined player, on each side, with its hotbar, position, look target and controls.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Host
{
    public class HostWorldPlayerData : IWorldPlayerData
    {
        public HostWorldPlayerData(EntityControls controls) { EntityControls = controls; }
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public EntityControls EntityControls { get; }
    }

    public class HostInventoryManager : IPlayerInventoryManager
    {
        public readonly InventoryGeneric Hotbar;

        public HostInventoryManager(ICoreAPI api, string uid)
        {
            Hotbar = new InventoryGeneric(10, "hotbar-" + uid, api);
        }

        public int ActiveHotbarSlotNumber { get; set; }
        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveHotbarSlotNumber];
        public IInventory GetHotbarInventory() => Hotbar;

        /// <summary>Puts the stack into the active slot, then slots holding the same, then empty slots; what fits is taken from the stack.</summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            if (itemstack == null || itemstack.StackSize == 0) return false;
            var source = new DummySlot(itemstack);
            var order = new[] { ActiveHotbarSlot }.Concat(Hotbar.Where(s => !s.Empty)).Concat(Hotbar.Where(s => s.Empty));
            int moved = 0;
            foreach (ItemSlot slot in order)
            {
                if (source.Empty) break;
                moved += source.TryPutInto(Hotbar.Api.World, slot, source.StackSize);
            }
            itemstack.StackSize = source.Itemstack?.StackSize ?? 0;
            return moved > 0;
        }
    }

    public class HostPlayer : IServerPlayer, IClientPlayer
    {
        public HostPlayer(GameSide side, string uid)
        {
            PlayerUID = uid;
            Entity = new EntityPlayer { World = side.WorldImpl, PlayerUID = uid };
            InventoryManagerImpl = new HostInventoryManager(side, uid);
            WorldData = new HostWorldPlayerData(Entity.Controls);
        }

        public string PlayerUID { get; }
        public EntityPlayer Entity { get; }
        public IWorldPlayerData WorldData { get; }
        public HostInventoryManager InventoryManagerImpl { get; }
        public IPlayerInventoryManager InventoryManager => InventoryManagerImpl;
        public BlockSelection CurrentBlockSelection { get; set; }

        /// <summary>The chat lines the player was sent, in order.</summary>
        public readonly List<string> Messages = new();

        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) => Messages.Add(message);
    }
}
