/*
 * Defines the ground-level tower base, which offers pipe sockets on the four horizontal faces
 * only. Removing it on the server dismantles the tower directly above, but only when that tower is
 * formed and records this exact position as its base.
 */
using IndustrialStory.PipeNetwork.BlockEntities;
using ExpandedLib.Blocks.Networks;

using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.Blocks;

/// <summary>
/// Ground-level base of the small packed-bed tower with horizontal pipe sockets.
/// Removing it dismantles the formed tower above.
/// </summary>
public class BlockSmallPackedBedTowerBase : Block, INetworkConnector
{
    public string NetworkType => "industrialstory-pipe";
    /// <summary>
    /// UP and DOWN are excluded, so vertical pipes and attachments fall back to the base block's
    /// own rules.
    /// </summary>
    public static bool AcceptsPipeOn(BlockFacing face)
        => face == BlockFacing.NORTH || face == BlockFacing.EAST
           || face == BlockFacing.SOUTH || face == BlockFacing.WEST;
    public bool HasConnectorAt(BlockFacing face) => AcceptsPipeOn(face);
    public override bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null)
        => AcceptsPipeOn(blockFace) || base.CanAttachBlockAt(blockAccessor, block, pos, blockFace, attachmentArea);
    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        if (world.Side == EnumAppSide.Server)
        {
            var upPos = pos.UpCopy(1);
            // Checking BasePos keeps a different base from dismantling a tower that happens to
            // stand over it.
            if (world.BlockAccessor.GetBlockEntity(upPos) is BlockEntitySmallPackedBedTower { IsFormed: true } tower
                && tower.BasePos?.Equals(pos) == true)
            {
                tower.Block?.GetBehavior<MultiblockBehavior>()?.DismantleMultiblock(world, upPos, null);
            }
        }
        base.OnBlockRemoved(world, pos);
    }
}
