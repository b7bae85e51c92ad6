/*
 * Makes the reverberatory hatch a two-state door that swaps between its opened and closed variants
 * on right click. With Ctrl held, the click instead goes to the reverberatory furnace block entity
 * at the hatch's position. On the client, help entries for toggling, highlighting and clearing a
 * highlight are shown ahead of the default help.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace IndustrialStory
{
    public class BlockReverbHatch : Block
    {
        private WorldInteraction[]? interactions;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Help entries are only needed for client display, so on the server interactions stays
            // null.
            if (api.Side != EnumAppSide.Client)
            {
                return;
            }

            // The array is cached under a fixed key in the API object cache, so every block of
            // this class shares one instance.
            interactions = ObjectCacheUtil.GetOrCreate(
                api,
                "reverbHatchInteractions",
                () => new WorldInteraction[]
                {
                    new()
                    {
                        ActionLangCode = "industrialstory:blockhelp-"
                            + "reverbhatch-toggle",
                        MouseButton = EnumMouseButton.Right
                    },
                    new()
                    {
                        ActionLangCode = "industrialstory:blockhelp-"
                            + "reverbhatch-highlight",
                        MouseButton = EnumMouseButton.Right,
                        HotKeyCode = "ctrl"
                    },
                    new()
                    {
                        ActionLangCode = "industrialstory:blockhelp-"
                            + "reverbhatch-clearhighlight",
                        MouseButton = EnumMouseButton.Right,
                        HotKeyCodes = ["ctrl", "shift"]
                    }
                });
        }

        public override bool OnBlockInteractStart(
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel)
        {
            // With Ctrl the hatch is not toggled; the furnace entity at the same position handles
            // the click if one exists. The click is reported as handled either way.
            if (byPlayer.Entity.Controls.CtrlKey)
            {
                world.BlockAccessor.GetBlockEntity<
                    BlockEntityReverberatoryFurnace>(blockSel.Position)
                    ?.Interact(byPlayer);
                return true;
            }

            // Only a closed hatch opens; any other state value maps to closed.
            string state = Variant["state"] == "closed"
                ? "opened"
                : "closed";
            // ExchangeBlock swaps the block id in place. The new id comes from this block's code
            // with the state variant replaced.
            world.BlockAccessor.ExchangeBlock(
                world.GetBlock(CodeWithVariant(
                    "state",
                    state)).Id,
                blockSel.Position);

            if (world.Side == EnumAppSide.Server)
            {
                // Neighbour updates are triggered only on the server, so adjacent blocks can react
                // to the new state.
                world.BlockAccessor.TriggerNeighbourBlockUpdate(
                    blockSel.Position);
            }

            // The sound follows the new state and plays at the hatch with a range of 32.
            string soundCode = state == "opened"
                ? "sounds/block/cokeovendoor-open"
                : "sounds/block/cokeovendoor-close";
            world.PlaySoundAt(
                new AssetLocation(soundCode),
                blockSel.Position,
                0,
                byPlayer,
                true,
                32);

            return true;
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(
            IWorldAccessor world,
            BlockSelection selection,
            IPlayer forPlayer)
        {
            // When interactions is null, as on the server, only the base help is returned.
            return interactions?.Append(
                    base.GetPlacedBlockInteractionHelp(
                        world,
                        selection,
                        forPlayer)) ??
                base.GetPlacedBlockInteractionHelp(
                    world,
                    selection,
                    forPlayer);
        }
    }
}
