/*
 * Routes casting sand block events to its block entity when one is present. A right-click goes to
 * the entity's own interaction handler. A server-side break lets the entity react before the base
 * break runs. Any neighbour change makes the entity recompute its connections.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    /// <summary>Casting sand: its entity stamps molds, carves channels and holds the cast metal.</summary>
    public class BlockCastingSand : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityCastingSand be)
            {
                return be.OnPlayerInteract(byPlayer, blockSel);
            }
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // Only the server calls the entity's break handling, and it runs before
            // base.OnBlockBroken, so the entity acts first.
            if (world.Side == EnumAppSide.Server && world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCastingSand be)
            {
                be.OnBlockBroken(byPlayer);
            }
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
        {
            base.OnNeighbourBlockChange(world, pos, neibpos);
            (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityCastingSand)?.UpdateConnections();
        }
    }
}
