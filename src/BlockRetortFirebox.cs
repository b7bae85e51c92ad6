/*
 * Drives the retort firebox block: it gives off light while its entity is burning, passes right
 * clicks to the entity, and implements IIgnitable so fire starters light it through the entity's
 * CanIgnite and TryIgnite. Holding an igniting block while the firebox can ignite makes
 * interaction return false, so the ignition path handles the click instead. Removing the firebox
 * on the server dismantles the formed retort chamber directly above, but only when that chamber
 * records this position as its firebox.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    public class BlockRetortFirebox : Block, IIgnitable
    {
        /// <summary>
        /// Fixed light value returned only while the firebox entity is burning.
        /// </summary>
        private static readonly byte[] LitLightHsv = [5, 7, 8];

        private static BlockEntityRetortFirebox? GetEntity(
            IWorldAccessor world,
            BlockPos pos)
        {
            return world.BlockAccessor.GetBlockEntity(pos) as
                BlockEntityRetortFirebox;
        }

        public override byte[] GetLightHsv(
            IBlockAccessor blockAccessor,
            BlockPos pos,
            ItemStack? stack = null)
        {
            // The null check on pos guards the entity lookup. Without a burning entity, the
            // block's default light is used.
            if (pos is not null &&
                blockAccessor.GetBlockEntity(pos) is
                    BlockEntityRetortFirebox {IsBurning: true})
            {
                return LitLightHsv;
            }

            return base.GetLightHsv(blockAccessor, pos, stack);
        }

        public override bool OnBlockInteractStart(
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel)
        {
            BlockEntityRetortFirebox? firebox = GetEntity(
                world,
                blockSel.Position);

            if (firebox is null)
            {
                return base.OnBlockInteractStart(world, byPlayer, blockSel);
            }

            ItemStack? held = byPlayer.InventoryManager.ActiveHotbarSlot
                ?.Itemstack;

            // Calls OnTryIgniteBlock with zero seconds, so the result is Ignitable only when the
            // entity can ignite. A firebox that cannot ignite falls through to the entity's own
            // click handling.
            if (held?.Block?.HasBehavior<BlockBehaviorCanIgnite>(
                    withInheritance: false) == true &&
                    OnTryIgniteBlock(
                        byPlayer.Entity,
                        blockSel.Position,
                        0) == EnumIgniteState.Ignitable)
            {
                return false;
            }

            return firebox.OnPlayerRightClick(byPlayer, blockSel);
        }

        EnumIgniteState IIgnitable.OnTryIgniteStack(
            EntityAgent byEntity,
            BlockPos pos,
            ItemSlot slot,
            float secondsIgniting)
        {
            // Held stacks are never lit from this block.
            return EnumIgniteState.NotIgnitable;
        }

        public EnumIgniteState OnTryIgniteBlock(
            EntityAgent byEntity,
            BlockPos pos,
            float secondsIgniting)
        {
            BlockEntityRetortFirebox? firebox = GetEntity(
                byEntity.World,
                pos);

            // A missing entity, or one that refuses ignition, yields NotIgnitablePreventDefault,
            // which also blocks the default fire behaviour.
            if (firebox is null || !firebox.CanIgnite())
            {
                return EnumIgniteState.NotIgnitablePreventDefault;
            }

            // Ignition needs more than 3 seconds of holding. For example, 2.5 seconds returns
            // Ignitable and 3.1 returns IgniteNow.
            return secondsIgniting > 3
                ? EnumIgniteState.IgniteNow
                : EnumIgniteState.Ignitable;
        }

        public void OnTryIgniteBlockOver(
            EntityAgent byEntity,
            BlockPos pos,
            float secondsIgniting,
            ref EnumHandling handling)
        {
            // Default handling is suppressed, and the entity, if present, is asked to ignite
            // itself.
            handling = EnumHandling.PreventDefault;
            GetEntity(byEntity.World, pos)?.TryIgnite();
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            if (world.Side == EnumAppSide.Server)
            {
                // Only the chamber directly above is checked, and it must be formed with a
                // FireboxPos equal to this position. A firebox the chamber does not reference is
                // removed without dismantling it.
                BlockPos chamberPos = pos.UpCopy();
                if (world.BlockAccessor.GetBlockEntity(chamberPos) is
                        BlockEntityRetortChamber {IsFormed: true} retort &&
                    retort.FireboxPos?.Equals(pos) == true)
                {
                    retort.Block?.GetBehavior<
                        MultiblockBehavior>()?.DismantleMultiblock(
                            world,
                            chamberPos);
                }
            }

            base.OnBlockRemoved(world, pos);
        }
    }
}
