/*
 * Handles loading fuel and catalyst into a stack kiln by right-click and implements ignition for
 * it, while BlockEntityStackKiln at the same position holds all the kiln state. On the client,
 * OnLoaded builds three help entries, and their GetMatchingStacks callbacks query that entity on
 * every hover, so a hint appears only while its action could succeed. Once the kiln is formed,
 * every right-click is consumed, and one with a held stack goes to TryAddFuelOrCatalyst. Holding
 * an igniter calls OnTryIgniteBlock repeatedly to pace the ignition, and OnTryIgniteBlockOver then
 * asks the entity to light itself.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// Owns the IIgnitable contract so the fuel/catalyst stacking and ignition all
/// live in one place; the BE keeps the kiln state.
/// </summary>
public class BlockStackKiln : Block, IIgnitable
{
    /// <summary>
    /// Help entries built only on the client; on the server this stays null and
    /// GetPlacedBlockInteractionHelp falls back to the base help alone.
    /// </summary>
    WorldInteraction[]? interactions;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // Interaction help is only shown on the client, so the server skips building the stacks
        // and callbacks.
        if (api.Side != EnumAppSide.Client) return;

        // Items with the ignite behavior, shown as the example stacks for the shift+right-click
        // hint.
        var igniteStacks = Vintagestory.GameContent.BlockBehaviorCanIgnite.CanIgniteStacks(api, false);

        this.interactions = new WorldInteraction[]
        {
            new() {
                ActionLangCode = "industrialstory:blockhelp-stackkiln-fuel",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = new ItemStack[] { new(api.World.GetItem(new AssetLocation("game:charcoal")), 1) },
                GetMatchingStacks = (wi, bs, _) => {
                    // Each callback looks up the entity at the looked-at block on every call, so
                    // the hint follows live state; returning null hides the hint.
                    if (api.World.BlockAccessor.GetBlockEntity(bs.Position) is not BlockEntityStackKiln be) return null;
                    if (!be.IsFormed || be.IsBurning) return null;
                    // The fuel hint needs a formed, unlit kiln with room; once FuelCount reaches
                    // MaxFuel it disappears.
                    if (be.FuelCount >= BlockEntityStackKiln.MaxFuel) return null;
                    return wi.Itemstacks;
                }
            },
            new() {
                ActionLangCode = "industrialstory:blockhelp-stackkiln-catalyst",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = new ItemStack[] { new(api.World.GetItem(new AssetLocation("industrialstory:refractorydaub")), 1) },
                GetMatchingStacks = (wi, bs, _) => {
                    if (api.World.BlockAccessor.GetBlockEntity(bs.Position) is not BlockEntityStackKiln be) return null;
                    if (!be.IsFormed || be.IsBurning) return null;
                    // Same gating as fuel, but the cap is MaxCatalyst.
                    if (be.CatalystCount >= BlockEntityStackKiln.MaxCatalyst) return null;
                    return wi.Itemstacks;
                }
            },
            new() {
                ActionLangCode = "industrialstory:blockhelp-stackkiln-ignite",
                HotKeyCode = "shift",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = igniteStacks.ToArray(),
                GetMatchingStacks = (wi, bs, _) => {
                    if (api.World.BlockAccessor.GetBlockEntity(bs.Position) is not BlockEntityStackKiln be) return null;
                    // The ignite hint uses the same CanIgnite test as OnTryIgniteBlock, so the
                    // hint and the real ignition agree.
                    if (!be.CanIgnite()) return null;
                    return wi.Itemstacks;
                }
            }
        };
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // Without a kiln entity, or before the kiln is formed, the block behaves like a plain
        // block.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityStackKiln kiln)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        if (!kiln.IsFormed) return base.OnBlockInteractStart(world, byPlayer, blockSel);

        // An empty hand skips loading; TryAddFuelOrCatalyst decides whether the held stack is
        // fuel, catalyst or neither.
        if (byPlayer.InventoryManager.ActiveHotbarSlot.Itemstack != null
            && kiln.TryAddFuelOrCatalyst(byPlayer))
        {
            // The first-person hand animation exists only on the client, where the player is cast
            // to IClientPlayer.
            if (world.Side == EnumAppSide.Client)
                ((byPlayer as Vintagestory.API.Client.IClientPlayer)!).TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return true;
        }
        // Swallow other right-clicks on a formed kiln.
        return true;
    }

    public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
    {
        // Refuses when the entity is missing or CanIgnite fails. Otherwise the igniter must be
        // held past 4 seconds: at 2.5 s this returns Ignitable and at 4.1 s IgniteNow.
        if (byEntity.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityStackKiln be || !be.CanIgnite())
            return EnumIgniteState.NotIgnitablePreventDefault;
        if (secondsIgniting > 4f) return EnumIgniteState.IgniteNow;
        return EnumIgniteState.Ignitable;
    }

    public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
    {
        // Marks the ignition as handled, then lets the block entity light itself; a missing entity
        // is skipped by the null-conditional call.
        handling = EnumHandling.PreventDefault;
        (byEntity.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityStackKiln)?.TryIgnite();
    }

    /// <summary>
    /// The kiln never serves as an igniter for a held stack.
    /// </summary>
    EnumIgniteState IIgnitable.OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting) => EnumIgniteState.NotIgnitable;

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        // The kiln's own hints come first, followed by whatever the base block provides.
        return this.interactions?.Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer))
            ?? base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
    }
}
