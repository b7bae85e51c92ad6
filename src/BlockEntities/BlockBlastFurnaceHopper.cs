using Vintagestory.API.Common;

namespace IndustrialStory;

/// <summary>The blast furnace's charging hopper: right-click opens its block entity.</summary>
public class BlockBlastFurnaceHopper : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityBlastFurnaceHopper hopper
            ? hopper.OnPlayerRightClick(byPlayer, blockSel)
            : base.OnBlockInteractStart(world, byPlayer, blockSel);
}
