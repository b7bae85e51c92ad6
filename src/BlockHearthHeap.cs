/*
 * Lets players load and unload a hearth heap by hand, and keeps its contents in place when the
 * heap belongs to a formed reverberatory furnace. Interactions are routed by modifier keys and the
 * held item to the block entity's TryAddProcessable and TakeItem, and inventory changes are
 * applied only on the server. When the block is broken, a server-side scan of the layer below for
 * a furnace controller decides whether DropContents runs.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    public class BlockHearthHeap : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityHearthHeap entity)
            {
                return base.OnBlockInteractStart(world, byPlayer, blockSel);
            }

            ItemSlot? hotbar = byPlayer.InventoryManager.ActiveHotbarSlot;
            ItemStack? held = hotbar?.Itemstack;

            // Sneaking with an item inserts it, and Ctrl raises the requested amount from 1 to 5.
            // The client also returns true, so the click counts as handled on both sides.
            if (byPlayer.Entity.Controls.ShiftKey && held is not null)
            {
                if (world.Side == EnumAppSide.Server)
                {
                    int moved = entity.TryAddProcessable(
                        held,
                        byPlayer.Entity.Controls.CtrlKey ? 5 : 1);

                    if (moved > 0)
                    {
                        // Only the count the entity reports as accepted is removed from the
                        // hotbar. For example, if 5 are requested and 3 are accepted, 3 are taken.
                        hotbar!.TakeOut(moved);
                        hotbar.MarkDirty();
                    }
                }

                return true;
            }

            // An empty hand without sneaking extracts one item, or up to five with Ctrl. The loop
            // stops early once TakeItem returns null.
            if (!byPlayer.Entity.Controls.ShiftKey && held is null)
            {
                if (world.Side == EnumAppSide.Server)
                {
                    int count = byPlayer.Entity.Controls.CtrlKey ? 5 : 1;
                    for (int i = 0; i < count; i++)
                    {
                        ItemStack? removed = entity.TakeItem();
                        if (removed is null)
                        {
                            break;
                        }

                        byPlayer.InventoryManager.TryGiveItemstack(removed);
                        // TryGiveItemstack leaves whatever did not fit in the stack, so any
                        // remaining size above zero is spawned as an item entity just above the
                        // block centre.
                        if (removed.StackSize > 0)
                        {
                            world.SpawnItemEntity(
                                removed,
                                blockSel.Position.ToVec3d().Add(0.5, 0.2, 0.5));
                        }
                    }
                }

                return true;
            }

            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override void OnBlockBroken(
            IWorldAccessor world,
            BlockPos pos,
            IPlayer byPlayer,
            float dropQuantityMultiplier = 1f)
        {
            // On the server, if a formed furnace claims this position, the early return skips both
            // DropContents and the base break handling.
            if (world.Side == EnumAppSide.Server &&
                OwnedByFormedFurnace(world, pos))
            {
                return;
            }

            (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityHearthHeap)?.DropContents();
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        private static bool OwnedByFormedFurnace(IWorldAccessor world, BlockPos pos)
        {
            IBlockAccessor ba = world.BlockAccessor;
            var candidate = new BlockPos(pos.dimension);

            // Scans an 11 by 11 square one block below, with offsets from -5 to 5 on X and Z,
            // reusing one BlockPos instance for every candidate. A controller counts only when its
            // hearth is formed and it reports this position as a hearth position.
            for (int dx = -5; dx <= 5; dx++)
            for (int dz = -5; dz <= 5; dz++)
            {
                candidate.Set(pos.X + dx, pos.Y - 1, pos.Z + dz);
                if (ba.GetBlockEntity(candidate) is
                        BlockEntityReverberatoryFurnace controller &&
                    controller.HearthFormed &&
                    controller.IsHearthPosition(pos))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
