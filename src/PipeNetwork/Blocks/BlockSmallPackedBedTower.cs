/*
 * Defines the centre column block of the small packed-bed tower. It accepts pipes and attachments
 * only on its top face and hands right-clicks to the tower entity once the tower is formed. When
 * removed on the server, it dismantles a formed multiblock and drops the tower's inventory before
 * normal removal.
 */
using IndustrialStory.PipeNetwork.BlockEntities;
using ExpandedLib.Blocks.Networks;

using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.Blocks;

/// <summary>
/// Center column for the small packed-bed tower, accepting a pipe connection
/// on its top face.
/// </summary>
public class BlockSmallPackedBedTower : Block, INetworkConnector
{
    public string NetworkType => "industrialstory-pipe";
    public static bool AcceptsPipeOn(BlockFacing face)
        => face == BlockFacing.UP;
    public bool HasConnectorAt(BlockFacing face) => AcceptsPipeOn(face);
    public override bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null)
        => AcceptsPipeOn(blockFace) || base.CanAttachBlockAt(blockAccessor, block, pos, blockFace, attachmentArea);
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntitySmallPackedBedTower tower && tower.IsFormed
            ? tower.OnPlayerRightClick(byPlayer, blockSel)
            : base.OnBlockInteractStart(world, byPlayer, blockSel);
    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        if (world.Side == EnumAppSide.Server
            && world.BlockAccessor.GetBlockEntity(pos) is BlockEntitySmallPackedBedTower tower)
        {
            // Dismantling happens before the inventory drop, and both happen before base removal,
            // while the block entity still exists.
            if (tower.IsFormed) GetBehavior<MultiblockBehavior>()?.DismantleMultiblock(world, pos, null);
            tower.DropInventoryContents();
        }
        base.OnBlockRemoved(world, pos);
    }
}
