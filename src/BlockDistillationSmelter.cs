/*
 * Distillation smelter block whose right-click either stacks a chimney block on top or feeds held
 * ore into BlockEntityDistillationSmelter. Client-side help is built once and cached; it lists
 * every collectible whose single stack matches a distillation recipe and hides itself once the ore
 * slot is full. Breaking the block first lets the entity react, then breaks a chimney directly
 * above, then runs the base break.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Util;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    public class BlockDistillationSmelter : Block
    {
        WorldInteraction[] interactions;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Only the client needs help entries; on the server interactions stays null and
            // GetPlacedBlockInteractionHelp falls back to base.
            if (api.Side != EnumAppSide.Client) return;

            var capi = api as ICoreClientAPI;
            // The cache key is shared, so the list is built once per api and reused by every block
            // of this class.
            interactions = ObjectCacheUtil.GetOrCreate(api, "distillationSmelterInteractions", () =>
            {
                var oreStacks = new List<ItemStack>();
                var registry = api.ModLoader.GetModSystem<IndustrialStoryModSystem>(true)?.DistillationRecipeRegistry;
                if (registry != null)
                {
                    foreach (var obj in api.World.Collectibles)
                    {
                        // Each collectible is tested as a one-item stack; when it matches a
                        // recipe, its handbook stacks supply the items shown in the hint.
                        var candidate = new ItemStack(obj);
                        if (registry.GetMatchingRecipe(candidate) == null) continue;
                        var handbookStacks = obj.GetHandBookStacks(capi);
                        if (handbookStacks != null) oreStacks.AddRange(handbookStacks);
                    }
                }

                return new WorldInteraction[]
                {
                    new WorldInteraction()
                    {
                        ActionLangCode = "blockhelp-distillationsmelter-ore",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = oreStacks.ToArray(),
                        GetMatchingStacks = (wi, bs, es) => {
                            if (api.World.BlockAccessor.GetBlockEntity(bs.Position) is not BlockEntityDistillationSmelter smelter) return null;
                            // Returning null hides the ore hint once the ore slot holds
                            // OreCapacity or more.
                            if (smelter.OreSlot.StackSize >= BlockEntityDistillationSmelter.OreCapacity) return null;
                            return wi.Itemstacks;
                        }
                    }
                };
            });
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Without the smelter entity the click gets default block handling.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityDistillationSmelter smelter) return base.OnBlockInteractStart(world, byPlayer, blockSel);

            ItemStack heldStack = byPlayer.InventoryManager.ActiveHotbarSlot.Itemstack;

            // Chimney block placement vertical stacking
            if (TryPlaceAbove(world, byPlayer, blockSel.Position, heldStack, "brickfurnacechimney")) return true;

            // Ore insertion, five at a time with ctrl held
            if (heldStack != null)
            {
                // Holding ctrl asks TryAdd for five items per click instead of one; TryAdd decides
                // what is actually accepted.
                int n = byPlayer.Entity.Controls.CtrlKey ? 5 : 1;
                if (smelter.TryAdd(byPlayer, n))
                {
                    if (world.Side == EnumAppSide.Client) (byPlayer as IClientPlayer).TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
                    return true;
                }
            }
            // True is returned even when nothing was added, so the click is consumed and base
            // handling never runs while the entity exists.
            return true;
        }

        private bool TryPlaceAbove(IWorldAccessor world, IPlayer byPlayer, BlockPos pos, ItemStack heldStack, string codeFragment)
        {
            // The held item qualifies when its code path contains the fragment anywhere, not only
            // when it matches exactly.
            if (heldStack == null || !heldStack.Collectible.Code.Path.Contains(codeFragment)) return false;
            BlockPos abovePos = pos.UpCopy(1);
            // Placement is refused unless the block above can be replaced.
            if (!world.BlockAccessor.GetBlock(abovePos).IsReplacableBy(this)) return false;

            // The held item's code is looked up as a block; a non-block item gives null and
            // nothing is placed.
            Block aboveBlock = world.GetBlock(heldStack.Collectible.Code);
            if (aboveBlock == null) return false;

            world.BlockAccessor.SetBlock(aboveBlock.BlockId, abovePos);
            world.PlaySoundAt(aboveBlock.Sounds.Place, abovePos, 0.5, byPlayer);
            // Creative players keep the held item; otherwise one is taken and the slot is marked
            // dirty so the change syncs.
            if (byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative)
            {
                byPlayer.InventoryManager.ActiveHotbarSlot.TakeOut(1);
                byPlayer.InventoryManager.ActiveHotbarSlot.MarkDirty();
            }
            return true;
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityDistillationSmelter)?.OnBlockBroken(byPlayer);
            BlockPos abovePos = pos.UpCopy(1);
            // Only the single block directly above is checked, and any block whose path contains
            // the chimney fragment is broken along with the smelter.
            if (world.BlockAccessor.GetBlock(abovePos).Code.Path.Contains("brickfurnacechimney")) world.BlockAccessor.BreakBlock(abovePos, byPlayer, 1);
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            return interactions?.Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer)) ?? base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
        }
    }
}
