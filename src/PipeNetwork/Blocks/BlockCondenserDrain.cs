/*
 * Models a condenser drain whose horizontal orientation variant fixes the one face that serves
 * both as its liquid output and as its industrial-pipe connector. Placement swaps in the variant
 * that matches the player's facing. Right-clicks go to the block entity only once the multiblock
 * is formed. On the server, neighbour changes run a liquid output step, and removal dismantles the
 * formed multiblock and drops the drain's buffer.
 */
using IndustrialStory.PipeNetwork.BlockEntities;
using ExpandedLib.Blocks.Networks;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.Blocks;

/// <summary>
/// Condenser drain. Its orientation names the single liquid output; that face is also
/// exposed as an industrial-pipe connector.
/// </summary>
public class BlockCondenserDrain : Block, INetworkConnector
{
    /// <summary>
    /// The face comes from this block type's own variant, so each orientation is a distinct block
    /// and its output face does not change after placement.
    /// </summary>
    public BlockFacing LiquidOutputFace => BlockFacing.FromCode(Variant["horizontalorientation"]);
    public string NetworkType => "industrialstory-pipe";

    public bool HasConnectorAt(BlockFacing face) => face == LiquidOutputFace;
    public bool AcceptsPipeOn(BlockFacing face) => HasConnectorAt(face);

    /// <summary>
    /// The output face accepts any attaching block even where the base rule would refuse it; other
    /// faces fall back to the base rule.
    /// </summary>
    public override bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos,
        BlockFacing blockFace, Cuboidi attachmentArea = null)
        => AcceptsPipeOn(blockFace) || base.CanAttachBlockAt(blockAccessor, block, pos, blockFace, attachmentArea);

    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel,
        ItemStack byItemStack)
    {
        // Only the first suggested orientation is used.
        BlockFacing facing = SuggestedHVOrientation(byPlayer, blockSel)[0];
        Block oriented = world.BlockAccessor.GetBlock(CodeWithVariant("horizontalorientation", facing.Code));
        // The oriented variant places itself instead; when it is this same block, the call falls
        // through to base, which prevents endless recursion.
        if (oriented != null && oriented != this) return oriented.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
        return base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // An unformed drain or a missing block entity gets the default interaction.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityCondenserDrain drain && drain.IsFormed)
            return drain.OnPlayerRightClick(byPlayer, blockSel);
        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neighbourPos)
    {
        base.OnNeighbourBlockChange(world, pos, neighbourPos);
        // Every neighbour change on the server pushes one output step, so attaching or changing a
        // pipe triggers output immediately.
        if (world.Side == EnumAppSide.Server &&
            world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCondenserDrain drain)
            drain.RunLiquidOutputStep();
    }

    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        if (world.Side == EnumAppSide.Server &&
            world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCondenserDrain drain)
        {
            // The block entity is read before the base removal call, so it is still reachable
            // here; a formed multiblock is dismantled before the buffer is dropped.
            if (drain.IsFormed) GetBehavior<MultiblockBehavior>()?.DismantleMultiblock(world, pos, null);
            drain.DropBufferContents();
        }
        base.OnBlockRemoved(world, pos);
    }
}
