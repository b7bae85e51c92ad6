using System.Linq;
using Vintagestory.API.Common;

namespace IndustrialStory
{
    /// <summary>Helpers of the anvil patches that work drawn meteoric iron.</summary>
    public static class MeteoricIronAnvilPatches
    {
        /// <summary>The first hotbar slot holding a tool of the given kind; null when the hotbar has none.</summary>
        public static ItemSlot FindHotbarTool(IPlayer player, EnumTool tool)
            => player?.InventoryManager?.GetHotbarInventory()?.FirstOrDefault(slot => slot?.Itemstack?.Collectible?.Tool == tool);
    }
}
