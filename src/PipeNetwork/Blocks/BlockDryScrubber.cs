using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>
    /// One dry scrubber body, served by the shared pipe network. Pipes connect on its top and
    /// bottom faces; right-clicking hands over to its block entity, and breaking it drops the
    /// block entity's inventory.
    /// </summary>
    public class BlockDryScrubber : Block, INetworkConnector
    {
        public string NetworkType => "industrialstory-pipe";

        /// <summary>
        /// Pipes join only on the top and bottom faces. HasConnectorAt and CanAttachBlockAt both
        /// defer here, so the network and the attachment rule always agree.
        /// </summary>
        public static bool AcceptsPipeOn(BlockFacing face)
            => face == BlockFacing.DOWN || face == BlockFacing.UP;

        public bool HasConnectorAt(BlockFacing face) => AcceptsPipeOn(face);

        public override bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos,
            BlockFacing blockFace, Cuboidi? attachmentArea = null)
            => AcceptsPipeOn(blockFace) || base.CanAttachBlockAt(blockAccessor, block, pos, blockFace, attachmentArea);

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Until the block entity exists, right-clicks fall through to the default block
            // behaviour.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityDryScrubber scrubber)
                return scrubber.OnPlayerRightClick(byPlayer, blockSel);

            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            // Only the server drops the contents, so a client-side removal spawns nothing. This
            // runs before the base removal, while the block entity can still be found at pos.
            if (world.Side == EnumAppSide.Server
                && world.BlockAccessor.GetBlockEntity(pos) is BlockEntityDryScrubber scrubber)
                scrubber.DropInventoryContents();

            base.OnBlockRemoved(world, pos);
        }
    }
}
