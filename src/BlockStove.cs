/*
 * Stove body block that places and removes its BlockStoveTop companion one block above, and sends
 * right-clicks either to ignition or to BlockEntityStove.OnPlayerRightClick. Placement first
 * checks for room above, then chooses the top's facing and sets the matching top variant. Breaking
 * the body clears the top before the base break runs. Ignition is gated by the entity's CanIgnite,
 * completes after more than 3 seconds, and ends in TryIgnite. Light output is computed per
 * position from the entity's IsBurning flag.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// The stove body. Placing it also places a stove top above, facing an adjacent
/// gas consumer if there is one, else the player's facing. A stove with an
/// interior fire gives off light while burning.
/// </summary>
public class BlockStove : Block, IIgnitable
{
    /// <summary>
    /// Fixed hue, saturation and value light level used only while an interior-fire stove is
    /// burning.
    /// </summary>
    static readonly byte[] LitLightHsv = [5, 7, 8];

    BlockEntityStove? GetEntity(IWorldAccessor world, BlockPos pos)
        => world.BlockAccessor.GetBlockEntity(pos) as BlockEntityStove;

    public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack? stack = null)
    {
        // pos can be null when light is asked for without a placed block, so it is checked first;
        // the attribute test also runs before the entity lookup.
        if (pos != null && Attributes?["interiorFire"].AsBool(false) == true
            && blockAccessor.GetBlockEntity(pos) is BlockEntityStove stove && stove.IsBurning)
            return LitLightHsv;
        return base.GetLightHsv(blockAccessor, pos, stack);
    }

    /// <summary>
    /// Base code of the top; DoPlaceBlock appends "-" plus the facing code to pick a variant, and a
    /// new instance is made on each access.
    /// </summary>
    AssetLocation TopCode => new AssetLocation("industrialstory", "stovetop");

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (GetEntity(world, blockSel.Position) is not { } be)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        // An igniter in hand on an ignitable stove goes to the ignition path.
        var hotbar = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
        // With an igniter in hand on a stove that accepts ignition, returning false keeps the
        // click away from the entity and leaves it to the ignition calls. Passing 0 seconds can
        // only yield Ignitable or a refusal.
        if (hotbar?.Block != null
            && hotbar.Block.HasBehavior<BlockBehaviorCanIgnite>()
            && OnTryIgniteBlock(byPlayer.Entity, blockSel.Position, 0) == EnumIgniteState.Ignitable)
            return false;

        // Any other click is handled by the block entity, and its result is returned as-is.
        return be.OnPlayerRightClick(byPlayer, blockSel);
    }

    EnumIgniteState IIgnitable.OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting) => EnumIgniteState.NotIgnitable;

    public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
    {
        if (GetEntity(byEntity.World, pos) is not { } be || !be.CanIgnite())
            return EnumIgniteState.NotIgnitablePreventDefault;
        // Unlike the kiln's 4 seconds, here 3.5 s already gives IgniteNow and 2 s gives Ignitable.
        if (secondsIgniting > 3) return EnumIgniteState.IgniteNow;
        return EnumIgniteState.Ignitable;
    }

    public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
    {
        handling = EnumHandling.PreventDefault;
        GetEntity(byEntity.World, pos)?.TryIgnite();
    }

    public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
    {
        if (!base.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
        var top = blockSel.Position.UpCopy();
        // The top needs a block above that this stove may replace; otherwise placement fails with
        // the notenoughspace code.
        if (!world.BlockAccessor.GetBlock(top).IsReplacableBy(this))
        {
            failureCode = "notenoughspace";
            return false;
        }
        // No kiln proximity test: placement only needs room for the top.
        return true;
    }

    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        // If the body itself isn't placed, no top is placed either.
        if (!base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack)) return false;
        var pos = blockSel.Position;
        // Face the top toward an adjacent gas consumer; else fall back to the
        // player's own facing.
        var facing = FindAdjacentGasConsumer(world, pos) ?? SuggestedFacingFromPlayer(byPlayer);
        // For example, a north facing looks up stovetop-north; if that variant doesn't exist the
        // plain stovetop code is tried, and if neither exists the body stands alone.
        var topBlock = world.GetBlock(TopCode.WithPathAppendix("-" + facing.Code))
            ?? world.GetBlock(TopCode);
        if (topBlock != null) world.BlockAccessor.SetBlock(topBlock.BlockId, pos.UpCopy());
        return true;
    }

    static BlockFacing? FindAdjacentGasConsumer(IWorldAccessor world, BlockPos pos)
    {
        // Checks neighbors in BlockFacing.HORIZONTALS order, and the first IGasConsumer entity
        // found wins.
        foreach (var f in BlockFacing.HORIZONTALS)
            if (world.BlockAccessor.GetBlockEntity(pos.AddCopy(f)) is IGasConsumer) return f;
        return null;
    }

    /// <summary>
    /// Uses NORTH when the yaw maps to no horizontal facing.
    /// </summary>
    static BlockFacing SuggestedFacingFromPlayer(IPlayer byPlayer)
        => BlockFacing.HorizontalFromYaw(byPlayer.Entity.SidedPos.Yaw) ?? BlockFacing.NORTH;

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1)
    {
        var top = pos.UpCopy();
        // Only a BlockStoveTop above is cleared, so an unrelated block there is left alone.
        // SetBlock to air is used rather than BreakBlock, so the top's own OnBlockBroken, which
        // breaks the body, does not run again.
        if (world.BlockAccessor.GetBlock(top) is BlockStoveTop)
            world.BlockAccessor.SetBlock(0, top);
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}
