/*
 * Upper half of the stove with no state of its own; every lookup reads the BlockEntityStove one
 * block down. Selection boxes are rebuilt from the entity's ExposedStations and StationCenters on
 * each query. Right-clicks are readdressed to the body's position, with the box index shifted by
 * one, before OnPlayerRightClick sees them. Ignition here targets a vessel rather than the fire:
 * it needs InReactionMode and CanIgniteVessel, completes after more than 2 seconds, and calls
 * TryIgniteVessel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// Upper half of the stove: no collision, one selection box per exposed station
/// (a smaller, taller box where a pot is seated). Clicks and ignition are
/// forwarded to the stove body below.
/// </summary>
public class BlockStoveTop : Block, IIgnitable
{
    BlockEntityStove? GetStove(IBlockAccessor ba, BlockPos pos)
        => ba.GetBlockEntity(pos.DownCopy()) as BlockEntityStove;

    /// <summary>
    /// Returns an empty collision set, so entities pass through the top and only its selection
    /// boxes exist.
    /// </summary>
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        => Array.Empty<Cuboidf>();

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        // Without a stove entity below, the top falls back to its default boxes.
        if (GetStove(blockAccessor, pos) is not { } be) return base.GetSelectionBoxes(blockAccessor, pos);
        int n = be.ExposedStations;
        // A single station gets a half-width of 0.5, which covers the whole block face; with more
        // stations each gets 0.25. For example, with four stations and a center at (0.25, 0.75),
        // the box spans x 0 to 0.5 and z 0.5 to 1.
        float r = n == 1 ? 0.5f : 0.25f;
        var boxes = new List<Cuboidf>(n);
        for (int i = 0; i < n; i++)
        {
            // Expects StationCenters to hold at least ExposedStations entries, given as
            // block-local x and z.
            var (x, z) = be.StationCenters[i];
            if (be.SeatedPot(i) != null)
            {
                // A seated pot gets a fixed box 0.46 wide and 0.4 tall, whatever the station
                // count.
                boxes.Add(new Cuboidf(x - 0.23f, 0f, z - 0.23f, x + 0.23f, 0.4f, z + 0.23f));
            }
            else
            {
                // An empty station is a flat plate 0.05 high.
                boxes.Add(new Cuboidf(x - r, 0f, z - r, x + r, 0.05f, z + r));
            }
        }
        // Boxes follow station order, so a box's index is its station index, which the forwarded
        // SelectionBoxIndex depends on.
        return [.. boxes];
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (GetStove(world.BlockAccessor, blockSel.Position) is not { } be)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        // An igniter in hand on an ignitable vessel goes to the ignition path;
        // everything else is forwarded to the stove body.
        var hotbar = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
        // Same igniter routing as the body, but tested against this block's vessel ignition.
        if (hotbar?.Block != null
            && hotbar.Block.HasBehavior<BlockBehaviorCanIgnite>()
            && OnTryIgniteBlock(byPlayer.Entity, blockSel.Position, 0) == EnumIgniteState.Ignitable)
            return false;

        // HitPosition is copied unchanged, so it stays relative to the top, and box 0 on the top
        // reaches the stove as index 1.
        var forward = new BlockSelection
        {
            Position = blockSel.Position.DownCopy(),
            Face = blockSel.Face,
            HitPosition = blockSel.HitPosition,
            SelectionBoxIndex = blockSel.SelectionBoxIndex + 1,
        };
        return be.OnPlayerRightClick(byPlayer, forward);
    }

    EnumIgniteState IIgnitable.OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting) => EnumIgniteState.NotIgnitable;

    public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
    {
        var be = GetStove(byEntity.World.BlockAccessor, pos);
        // Refuses unless a stove entity exists, it is in reaction mode and its vessel can be lit.
        if (be == null || !be.InReactionMode || !be.CanIgniteVessel())
            return EnumIgniteState.NotIgnitablePreventDefault;
        // A shorter hold than the body needs: 2.5 s gives IgniteNow.
        if (secondsIgniting > 2) return EnumIgniteState.IgniteNow;
        return EnumIgniteState.Ignitable;
    }

    public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
    {
        handling = EnumHandling.PreventDefault;
        GetStove(byEntity.World.BlockAccessor, pos)?.TryIgniteVessel();
    }

    // Pick, name and info come from the stove body below.
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        // Picks, names and info are asked of the body at its own position, so they describe the
        // stove rather than the top.
        if (world.BlockAccessor.GetBlock(pos.DownCopy()) is BlockStove stove) return stove.OnPickBlock(world, pos.DownCopy());
        return base.OnPickBlock(world, pos);
    }
    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        if (world.BlockAccessor.GetBlock(pos.DownCopy()) is BlockStove stove) return stove.GetPlacedBlockName(world, pos.DownCopy());
        return base.GetPlacedBlockName(world, pos);
    }
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        if (world.BlockAccessor.GetBlock(pos.DownCopy()) is BlockStove stove) return stove.GetPlacedBlockInfo(world, pos.DownCopy(), forPlayer);
        return base.GetPlacedBlockInfo(world, pos, forPlayer);
    }
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1)
    {
        // Breaking the top breaks the stove body, which removes this top.
        if (world.BlockAccessor.GetBlock(pos.DownCopy()) is BlockStove)
        {
            // Returns without calling base, so the top gives no drops of its own; drops come from
            // the body break.
            world.BlockAccessor.BreakBlock(pos.DownCopy(), byPlayer, dropQuantityMultiplier);
            return;
        }
        // A top with no stove body under it breaks like an ordinary block.
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}
