// Stand-in for the Vintage Story game content (Vintagestory.GameContent): the ignite protocol of torches and firestarters, written from the mod's callers.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public enum EnumIgniteState { NotIgnitable, NotIgnitablePreventDefault, Ignitable, IgniteNow }

    /// <summary>A block (or its entity) that a held igniter can set alight by being held against it for a while.</summary>
    public interface IIgnitable
    {
        EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting);
        void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling);
        EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting);
    }

    /// <summary>Lets a held block (a torch) ignite what it is held against.</summary>
    public class BlockBehaviorCanIgnite : BlockBehavior
    {
        public BlockBehaviorCanIgnite(Block block) : base(block) { }

        /// <summary>Stacks of every collectible that can ignite: those with this behavior and, if asked, the firestarters.</summary>
        public static List<ItemStack> CanIgniteStacks(ICoreAPI api, bool withFirestarter)
            => api.World.Collectibles.Where(c => c.HasBehavior<BlockBehaviorCanIgnite>() || (withFirestarter && c is ItemFirestarter)).Select(c => new ItemStack(c)).ToList();

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            if (IgniteStart(byEntity, blockSel, ref handHandling)) handling = EnumHandling.PreventDefault;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            handling = EnumHandling.PreventDefault;
            return IgniteStep(secondsUsed, byEntity, blockSel);
        }

        private static IIgnitable IgnitableAt(IWorldAccessor world, BlockSelection blockSel)
            => blockSel == null ? null : world.BlockAccessor.GetBlock(blockSel.Position) as IIgnitable ?? world.BlockAccessor.GetBlockEntity(blockSel.Position) as IIgnitable;

        /// <summary>Starts igniting the selected block, when it can be ignited; true if the hand is now busy with it.</summary>
        public static bool IgniteStart(EntityAgent byEntity, BlockSelection blockSel, ref EnumHandHandling handHandling)
        {
            EnumIgniteState state = IgnitableAt(byEntity.World, blockSel)?.OnTryIgniteBlock(byEntity, blockSel.Position, 0) ?? EnumIgniteState.NotIgnitable;
            if (state == EnumIgniteState.NotIgnitable) return false;
            handHandling = EnumHandHandling.PreventDefault;
            return true;
        }

        /// <summary>Goes on igniting; once the block says so, it is ignited (on the server) and igniting stops.</summary>
        public static bool IgniteStep(float secondsUsed, EntityAgent byEntity, BlockSelection blockSel)
        {
            IIgnitable ignitable = IgnitableAt(byEntity.World, blockSel);
            EnumIgniteState state = ignitable?.OnTryIgniteBlock(byEntity, blockSel.Position, secondsUsed) ?? EnumIgniteState.NotIgnitable;
            if (state == EnumIgniteState.IgniteNow)
            {
                var handling = EnumHandling.PassThrough;
                if (byEntity.World.Side == EnumAppSide.Server) ignitable.OnTryIgniteBlockOver(byEntity, blockSel.Position, secondsUsed, ref handling);
                return false;
            }
            return state == EnumIgniteState.Ignitable;
        }
    }

    /// <summary>A firestarter: ignites what it is held against, as a torch does.</summary>
    public class ItemFirestarter : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (!BlockBehaviorCanIgnite.IgniteStart(byEntity, blockSel, ref handling)) base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }

        /// <summary>
        /// Unlike the game's firestarter, this one makes no smoke and takes no wear when something
        /// is ignited.
        /// </summary>
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
            => BlockBehaviorCanIgnite.IgniteStep(secondsUsed, byEntity, blockSel);
    }
}
