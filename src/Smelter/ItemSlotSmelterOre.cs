/*
 * Restricts a slot to stacks matching whatever sits in a sibling slot of the same inventory, so
 * the two slots always hold the same ore. Stacks are compared while ignoring the global set of
 * ignored attributes. Both insertion checks use the same rule before deferring to the normal
 * survival slot rules.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace IndustrialStory
{
    public class ItemSlotSmelterOre : ItemSlotSurvival
    {
        private readonly int siblingSlotId;

        public ItemSlotSmelterOre(InventoryGeneric inventory, int siblingSlotId) : base(inventory)
        {
            this.siblingSlotId = siblingSlotId;
        }

        public override bool CanHold(ItemSlot sourceSlot)
        {
            return MatchesLoadedOre(sourceSlot?.Itemstack) && base.CanHold(sourceSlot);
        }

        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        {
            return MatchesLoadedOre(sourceSlot?.Itemstack) && base.CanTakeFrom(sourceSlot, priority);
        }

        public bool MatchesLoadedOre(ItemStack incoming)
        {
            ItemStack sibling = inventory[siblingSlotId]?.Itemstack;
            // An empty incoming stack or an empty sibling slot accepts anything, so the first
            // stack placed in either slot decides what the other may hold.
            if (incoming == null || sibling == null) return true;
            return sibling.Equals(inventory.Api.World, incoming, GlobalConstants.IgnoredStackAttributes);
        }
    }
}
