/*
 * Handles the wind furnace firebox as the interaction and ignition point of a wind furnace
 * multiblock. Once the furnace entity is formed, right clicks go to the entity unless the player
 * holds something that could light it; in that case returning false leaves the click to the
 * ignition path. IIgnitable then checks CanIgnite and calls TryIgnite on the entity. Breaking a
 * formed furnace on the server dismantles the multiblock, and the help text switches between an
 * ignition hint and a form prompt depending on formed state.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    public class BlockWindFurnaceFirebox : Block, IIgnitable
    {
        private WorldInteraction[]? interactions;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Interaction help is built only on the client.
            if (api.Side != EnumAppSide.Client)
            {
                return;
            }

            // The ignite hint lists every stack able to ignite. GetMatchingStacks hides it when no
            // wind furnace entity is at the position or the entity cannot currently ignite.
            var igniteStacks = BlockBehaviorCanIgnite.CanIgniteStacks(api, true);
            interactions =
            [
                new WorldInteraction
                {
                    ActionLangCode = "blockhelp-firepit-ignite",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = igniteStacks.ToArray(),
                    GetMatchingStacks = (wi, bs, _) =>
                    {
                        BlockEntityWindFurnace? furnace =
                            api.World.BlockAccessor.GetBlockEntity(bs.Position)
                                as BlockEntityWindFurnace;
                        return furnace is null || !furnace.CanIgnite() ?
                            null :
                            wi.Itemstacks;
                    }
                }
            ];
        }

        public override bool OnBlockInteractStart(
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel)
        {
            // A missing or unformed furnace entity falls back to the default interaction.
            if (world.BlockAccessor.GetBlockEntity(
                    blockSel.Position) is not
                    BlockEntityWindFurnace { IsFormed: true } furnace)
            {
                return base.OnBlockInteractStart(world, byPlayer, blockSel);
            }

            ItemStack? held =
                byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
            // Returning false for an igniter, or for an item whose attributes mark it flameable,
            // lets the ignition process take over, but only while the furnace can ignite. In every
            // other case the entity receives the click.
            if (held is not null && furnace.CanIgnite() &&
                (held.Collectible.HasBehavior<BlockBehaviorCanIgnite>(
                     withInheritance: false) ||
                 held.Collectible.Attributes?.IsTrue("flameable") == true))
            {
                return false;
            }

            return furnace.OnPlayerRightClick(byPlayer, blockSel);
        }

        public override void OnBlockBroken(
            IWorldAccessor world,
            BlockPos pos,
            IPlayer byPlayer,
            float dropQuantityMultiplier = 1)
        {
            // Dismantling happens only on the server and only while the furnace is formed; base
            // breaking follows in every case.
            if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityWindFurnace
                    {IsFormed: true} &&
                world.Side == EnumAppSide.Server)
            {
                GetBehavior<MultiblockBehavior>()?.DismantleMultiblock(world,
                    pos);
            }

            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        public EnumIgniteState OnTryIgniteBlock(
            EntityAgent byEntity,
            BlockPos pos,
            float secondsIgniting)
        {
            // A missing entity, or one that refuses ignition, gives NotIgnitablePreventDefault.
            if (byEntity.World.BlockAccessor.GetBlockEntity(pos) is not
                BlockEntityWindFurnace furnace ||
                !furnace.CanIgnite())
            {
                return EnumIgniteState.NotIgnitablePreventDefault;
            }

            // Ignites only after more than 3 seconds of holding. For example, exactly 3 seconds
            // still returns Ignitable.
            return secondsIgniting > 3 ?
                EnumIgniteState.IgniteNow :
                EnumIgniteState.Ignitable;
        }

        public void OnTryIgniteBlockOver(
            EntityAgent byEntity,
            BlockPos pos,
            float secondsIgniting,
            ref EnumHandling handling)
        {
            // Default handling is blocked, and TryIgnite is called on the entity if one is found.
            handling = EnumHandling.PreventDefault;

            if (byEntity.World.BlockAccessor.GetBlockEntity(
                    pos) is BlockEntityWindFurnace furnace)
            {
                furnace.TryIgnite();
            }
        }

        EnumIgniteState IIgnitable.OnTryIgniteStack(
            EntityAgent byEntity,
            BlockPos pos,
            ItemSlot slot,
            float secondsIgniting)
        {
            // This block never lights held stacks.
            return EnumIgniteState.NotIgnitable;
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(
            IWorldAccessor world,
            BlockSelection selection,
            IPlayer forPlayer)
        {
            // A formed furnace shows the ignite hint ahead of the default help. An unformed one
            // shows only the form prompt, which replaces the base help entirely.
            if (world.BlockAccessor.GetBlockEntity(
                    selection.Position) is
                    BlockEntityWindFurnace { IsFormed: true })
            {
                return (interactions ??
                        System.Array.Empty<WorldInteraction>())
                    .Append(base.GetPlacedBlockInteractionHelp(
                        world,
                        selection,
                        forPlayer));
            }

            return
            [
                new WorldInteraction
                {
                    ActionLangCode = "blockhelp-multiblock-form",
                    MouseButton = EnumMouseButton.Right
                }
            ];
        }
    }
}
