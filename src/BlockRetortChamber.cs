/*
 * Makes the retort chamber a pipe network connector that accepts pipes only on its top face. Right
 * clicks go to its block entity once the multiblock is formed. On server-side removal it
 * dismantles a formed multiblock and drops the stored inventory before base removal runs.
 */
using ExpandedLib.Blocks.Networks;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    public class BlockRetortChamber : Block, INetworkConnector
    {
        public string NetworkType => "industrialstory-pipe";

        public static bool AcceptsPipeOn(BlockFacing face)
        {
            return face == BlockFacing.UP;
        }

        public bool HasConnectorAt(BlockFacing face)
        {
            return AcceptsPipeOn(face);
        }

        public override bool CanAttachBlockAt(
            IBlockAccessor blockAccessor,
            Block block,
            BlockPos pos,
            BlockFacing blockFace,
            Cuboidi? attachmentArea = null)
        {
            // The top face accepts attachment unconditionally, while other faces fall back to the
            // default attachment rules.
            return AcceptsPipeOn(blockFace) ||
                base.CanAttachBlockAt(
                    blockAccessor,
                    block,
                    pos,
                    blockFace,
                    attachmentArea);
        }

        public override bool OnBlockInteractStart(
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is
                    BlockEntityRetortChamber {IsFormed: true} retort)
            {
                // An unformed chamber skips the entity and uses the default interaction.
                return retort.OnPlayerRightClick(byPlayer, blockSel);
            }

            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            if (world.Side == EnumAppSide.Server)
            {
                if (world.BlockAccessor.GetBlockEntity(pos) is
                        BlockEntityRetortChamber retort)
                {
                    // Dismantling goes through the block's MultiblockBehavior if it has one. The
                    // inventory is dropped whether or not the structure was formed.
                    if (retort.IsFormed)
                    {
                        GetBehavior<
                            MultiblockBehavior>()?.DismantleMultiblock(
                                world,
                                pos);
                    }

                    retort.DropInventoryContents();
                }
            }

            base.OnBlockRemoved(world, pos);
        }
    }
}
