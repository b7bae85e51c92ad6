/*
 * Decides for each tubing block whether it belongs to a formed condenser by scanning below and
 * around it for a formed drain block entity, and routes every position-dependent behaviour through
 * that one lookup. The network connector check, block attachment, removal and mesh building each
 * repeat the lookup, so membership is never stored on the block.
 */
using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.BlockEntities;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>
    /// One column of condenser copper tubing, served by the shared pipe network. While it is
    /// part of a formed condenser (the front-centre column one to two blocks above the drain,
    /// or the far back column up to two blocks above it), its own JSON mesh is not drawn and it
    /// connects to the network only on the condenser's gas connection face. Removing it
    /// dismantles the condenser.
    /// </summary>
    public class BlockCondenserTubing : Block, INetworkConnector
    {
        public string NetworkType => "industrialstory-pipe";

        /// <summary>
        /// The overload without a position reports no connector on any face, because a connection
        /// here depends on a formed condenser found in the world.
        /// </summary>
        public bool HasConnectorAt(BlockFacing face) => false;

        public bool HasConnectorAt(IBlockAccessor world, BlockPos pos, BlockFacing face)
            => TryGetFormedCondenser(world, pos, out var condenser) && condenser.GetGasConnectionFace(pos) == face;

        public override bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos,
            BlockFacing blockFace, Cuboidi? attachmentArea = null)
            => HasConnectorAt(blockAccessor, pos, blockFace)
               || base.CanAttachBlockAt(blockAccessor, block, pos, blockFace, attachmentArea);

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            if (world.Side == EnumAppSide.Server
                && TryGetFormedCondenser(world.BlockAccessor, pos, out var condenser))
            {
                // Dismantling is requested from the drain's multiblock behaviour at a copy of the
                // drain's position; if the drain block has no such behaviour, nothing is
                // dismantled.
                condenser.Block?.GetBehavior<MultiblockBehavior>()
                    ?.DismantleMultiblock(world, condenser.Pos.Copy(), null);
            }

            base.OnBlockRemoved(world, pos);
        }

        public override void OnJsonTesselation(ref MeshData sourceMesh, ref int[] lightRgbsByCorner,
            BlockPos pos, Block[] chunkExtBlocks, int extIndex3d)
        {
            if (TryGetFormedCondenser(api.World.BlockAccessor, pos, out _))
            {
                sourceMesh = new MeshData(true);
                return;
            }

            base.OnJsonTesselation(ref sourceMesh, ref lightRgbsByCorner, pos, chunkExtBlocks, extIndex3d);
        }

        private static bool TryGetFormedCondenser(IBlockAccessor blocks, BlockPos tubingPos,
            out BlockEntityCondenserDrain condenser)
        {
            var searchPos = new BlockPos(tubingPos.dimension);
            // The scan covers a 3×3×3 box whose top layer is the tubing's own level, so it finds a
            // drain up to two blocks below and one block aside in x and z; the first formed drain
            // whose layout matches wins.
            for (var dy = -2; dy <= 0; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        searchPos.Set(tubingPos.X + dx, tubingPos.Y + dy, tubingPos.Z + dz);
                        if (blocks.GetBlockEntity(searchPos) is BlockEntityCondenserDrain candidate
                            && candidate.IsFormed)
                        {
                            // These are the tubing's offsets from the candidate drain. For
                            // example, tubing at Y 65 over a drain at Y 63 gives localY 2, the
                            // highest front-centre slot.
                            var localX = tubingPos.X - searchPos.X;
                            var localY = tubingPos.Y - searchPos.Y;
                            var localZ = tubingPos.Z - searchPos.Z;
                            var farColumn = BlockEntityCondenserDrain.GetFarColumnOffset(candidate.Block);
                            var frontCentre = localX == 0 && localZ == 0 && localY is >= 1 and <= 2;
                            // The back column also accepts localY 0, the drain's own level, while
                            // the front-centre column starts one block up because localY 0 there
                            // is the drain's own block.
                            var backCorner = localX == farColumn.dx && localZ == farColumn.dz && localY is >= 0 and <= 2;

                            if (frontCentre || backCorner)
                            {
                                condenser = candidate;
                                return true;
                            }
                        }
                    }
                }
            }

            condenser = null;
            return false;
        }
    }
}
