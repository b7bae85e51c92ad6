/*
 * A Harmony prefix on the chisel's held interaction handles sneak-use on an anvil whose work item
 * is drawn meteoric iron. Every other case falls through to the vanilla method. In the matching
 * case the vanilla method is skipped, and the hand handling depends on whether a hammer is found
 * in the hotbar.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// <summary>
    /// Takes over the chisel's sneak interaction on an anvil holding drawn meteoric iron,
    /// showing an error when no hammer is in the hotbar.
    /// </summary>
    [HarmonyPatch(typeof(ItemChisel), "OnHeldInteractStart")]
    public static class MeteoricIronChiselInteractionPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(EntityAgent byEntity, BlockSelection blockSel, ref EnumHandHandling handling)
        {
            if (byEntity is not EntityPlayer player || !byEntity.Controls.ShiftKey
                || blockSel?.Position is null
                || byEntity.World.BlockAccessor.GetBlockEntity(blockSel.Position)
                    is not BlockEntityAnvil anvil
                || anvil.WorkItemStack?.Collectible is not ItemMeteoricIronDrawn)
            {
                return true;
            }

            if (MeteoricIronAnvilPatches.FindHotbarTool(player.Player, EnumTool.Hammer) is null)
            {
                // The error is shown only on the client side.
                if (anvil.Api.Side == EnumAppSide.Client)
                {
                    (anvil.Api as ICoreClientAPI)?.TriggerIngameError(anvil, "hammerhotbar",
                        Lang.Get("industrialstory:ingameerror-hammerhotbar"));
                }
                handling = EnumHandHandling.PreventDefaultAction;
                return false;
            }

            // With a hammer present, vanilla is still skipped, but the interaction is reported as
            // not handled.
            handling = EnumHandHandling.NotHandled;
            return false;
        }
    }
}
