/*
 * Checks a smelted container for molten lead by comparing the metal variant of its contents with
 * "lead".
 */
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IndustrialStory.Patches
{
    public static class MoltenLeadLitharge
    {
        /// <summary>Whether the smelted container holds molten lead.</summary>
        public static bool IsMoltenLead(IWorldAccessor world, BlockSmeltedContainer container, ItemStack stack)
        {
            // A null key makes the comparison false.
            return container.GetContents(world, stack).Key?.Collectible.Variant["metal"] == "lead";
        }
    }
}
