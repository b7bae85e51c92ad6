using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// <summary>
    /// Fruiting bush behavior that adds pruning leaves as a supplemental harvest.
    /// The leaves item is named by the block's cuttingLeavesCode attribute.
    /// </summary>
    public class BEBehaviorLeafyFruitingBush : BEBehaviorFruitingBush, IHarvestable
    {
        private Item cuttingLeaves;
        public BEBehaviorLeafyFruitingBush(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            // A code without a domain takes the bush block's domain.
            var codeString = Block.Attributes["cuttingLeavesCode"].AsString();
            cuttingLeaves = api.World.GetItem(AssetLocation.Create(codeString, Block.Code.Domain));
            // Leaving cuttingLeaves null only disables the leaf drop; the bush still fruits and
            // harvests normally.
            if (cuttingLeaves == null) { api.Logger.Error("[IndustrialStory] Bush pruning leaves item not found: {0}", codeString); return; }
        }

        // The harvest interface is re-implemented explicitly so that harvesting also yields leaves.
        bool IHarvestable.IsHarvestable(ItemSlot slot, Entity forEntity) => base.IsHarvestable(slot, forEntity);
        float IHarvestable.GetHarvestDuration(ItemSlot slot, Entity forEntity) => base.GetHarvestDuration(slot, forEntity);
        void IHarvestable.SetHarvested(IPlayer byPlayer, float dropQuantityMultiplier)
        {
            // Fruit is handled by the base first, so it drops whatever happens with the leaves.
            base.SetHarvested(byPlayer, dropQuantityMultiplier);

            // Leafy bush: pruning the plant yields cutting leaves in addition to the fruit. Drops 2-4 leaves.
            if (Api.Side != EnumAppSide.Server || cuttingLeaves == null) return;

            var drop = new ItemStack(cuttingLeaves, Api.World.Rand.Next(3) + 2);
            // Leaves that do not fit the inventory, or that have no harvesting player, spawn at
            // the block's centre.
            if (byPlayer == null || !byPlayer.InventoryManager.TryGiveItemstack(drop))
            {
                Api.World.SpawnItemEntity(drop, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }
        }
    }
}
