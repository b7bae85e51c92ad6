/*
 * Routes interactions on the small smelter. A right-click with an igniting item that the smelter
 * can take is left to the ignite handling, and any other right-click tries to load fuel from the
 * hand. Igniting a held stack is always refused. Igniting the block succeeds once the igniter has
 * been held for more than three seconds and the smelter can be lit, and that lights it.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// The small smelter (also the copper smelter): right-click with fuel to load it, light it
    /// with a firestarter. Its last code part is its facing.
    public class BlockSmallSmelter : Block, IIgnitable
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // If no small smelter entity is here, the default block handling applies.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntitySmallSmelter smelter)
                return base.OnBlockInteractStart(world, byPlayer, blockSel);

            // Leave the firestarter to the ignite protocol.
            if (byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Block?.HasBehavior<BlockBehaviorCanIgnite>(withInheritance: false) == true
                && OnTryIgniteBlock(byPlayer.Entity, blockSel.Position, 0) == EnumIgniteState.Ignitable)
                return false;

            return smelter.OnPlayerRightClick(byPlayer);
        }

        EnumIgniteState IIgnitable.OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting)
            => EnumIgniteState.NotIgnitable;

        public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
        {
            // If there is no smelter entity, or it cannot be lit, ignition is refused and the
            // default handling is prevented.
            if (byEntity.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntitySmallSmelter smelter || !smelter.CanIgnite())
                return EnumIgniteState.NotIgnitablePreventDefault;
            return secondsIgniting > 3 ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
        }

        public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
        {
            handling = EnumHandling.PreventDefault;
            (byEntity.World.BlockAccessor.GetBlockEntity(pos) as BlockEntitySmallSmelter)?.TryIgnite();
        }
    }
}
