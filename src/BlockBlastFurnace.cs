/*
 * Blast furnace block that hands interaction and ignition to BlockEntityBlastFurnace once the
 * multiblock is formed, and otherwise falls back to plain block handling. OnLoaded builds the
 * client-only help entries, which GetPlacedBlockInteractionHelp shows only for a formed furnace;
 * an unformed one just shows a form hint. Ignition takes two calls: OnTryIgniteBlock gates on
 * CanIgnite and the hold time, then OnTryIgniteBlockOver asks the entity to ignite. Breaking a
 * formed furnace on the server dismantles the multiblock before the base break runs.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>Blast furnace block; interaction and ignition are delegated to its block entity.</summary>
public class BlockBlastFurnace : Block, IIgnitable
{
    private WorldInteraction[] interactions;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // Help entries are only needed on the client, so on the server interactions stays null and
        // GetPlacedBlockInteractionHelp must allow for that.
        if (api.Side != EnumAppSide.Client) return;

        var igniteStacks = BlockBehaviorCanIgnite.CanIgniteStacks(api, false);

        interactions = new WorldInteraction[]
        {
            new WorldInteraction
            {
                ActionLangCode = "industrialstory:blockhelp-blastfurnace-ignite",
                HotKeyCode = "shift",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = igniteStacks.ToArray(),
                GetMatchingStacks = (wi, bs, es) => api.World.BlockAccessor.GetBlockEntity(bs.Position) is BlockEntityBlastFurnace be && be.CanIgnite()
                    ? wi.Itemstacks
                    : null
            },
            new WorldInteraction
            {
                ActionLangCode = "industrialstory:blockhelp-blastfurnace-tap",
                HotKeyCode = "shift",
                MouseButton = EnumMouseButton.Right,
                GetMatchingStacks = (wi, bs, es) =>
                {
                    // The tap hint lists every hammer collectible, and this scan of all
                    // collectibles is repeated each time the help is evaluated.
                    if (api.World.BlockAccessor.GetBlockEntity(bs.Position) is not BlockEntityBlastFurnace be || !be.CanTap) return null;
                    var tappingTools = new List<ItemStack>();
                    foreach (var collectible in api.World.Collectibles)
                    {
                        if (collectible.Tool != EnumTool.Hammer) continue;
                        tappingTools.Add(new ItemStack(collectible, 1));
                    }
                    return tappingTools.ToArray();
                }
            }
        };
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // A missing entity or an unformed furnace gets the default block response, so the entity
        // only sees interactions once the structure is complete.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityBlastFurnace blastFurnace || !blastFurnace.IsFormed) return base.OnBlockInteractStart(world, byPlayer, blockSel);
        return blastFurnace.OnInteract(byPlayer, blockSel);
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // The entity is read before base.OnBlockBroken removes the block, and dismantling runs
        // only on the server for a formed furnace.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityBlastFurnace bef && bef.IsFormed && world.Side == EnumAppSide.Server)
        {
            GetBehavior<MultiblockBehavior>()?.DismantleMultiblock(world, pos, null);
        }
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
    {
        if (byEntity.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityBlastFurnace bef || !bef.CanIgnite()) return EnumIgniteState.NotIgnitablePreventDefault;
        // The first four seconds of holding report Ignitable; for example 3.5 seconds returns
        // Ignitable and 4.1 seconds returns IgniteNow.
        if (secondsIgniting <= 4f) return EnumIgniteState.Ignitable;

        return EnumIgniteState.IgniteNow;
    }

    public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
    {
        // PreventDefault stops the igniting tool's default handling, and the null-conditional
        // skips ignition if the entity is gone.
        handling = EnumHandling.PreventDefault;
        (byEntity.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityBlastFurnace)?.TryIgnite();
    }

    /// <summary>
    /// Held stacks cannot be lit from this block; only the block itself is ignitable.
    /// </summary>
    EnumIgniteState IIgnitable.OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting) => EnumIgniteState.NotIgnitable;

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        if (world.BlockAccessor.GetBlockEntity(selection.Position) is BlockEntityBlastFurnace blastFurnace && blastFurnace.IsFormed)
        {
            // Formed furnaces show this block's own entries first, followed by the base entries.
            return (interactions ?? Array.Empty<WorldInteraction>()).Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
        }

        return new WorldInteraction[]
        {
            new() { ActionLangCode = "blockhelp-multiblock-form", MouseButton = EnumMouseButton.Right }
        };
    }
}
