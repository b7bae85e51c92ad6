/*
 * On the client, opens a picker of mold groups for the casting sand entity; choosing one sends
 * that mold code to the server as a PacketSelectMold block entity packet.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    public partial class BlockEntityCastingSand
    {
        /// <summary>
        /// Kept so that opening the picker again first closes the earlier dialog.
        /// </summary>
        private GuiDialogBlockEntityRecipeSelector? moldSelectDialog;

        /// <summary>Client: lists the mold groups, each shown by a sample casting (or the mold itself);
        /// the chosen mold's code goes to the server, which stamps it.</summary>
        private void OpenMoldSelectDialog()
        {
            if (capi == null) return;
            var codes = new List<string>();
            var previews = new List<ItemStack>();
            foreach (string code in CastingSandMoldRegistry.MoldGroupCodes)
            {
                ItemStack? preview = CastingSandMoldRegistry.ResolveSampleOutput(Api.World, code);
                Block? mold = Api.World.GetBlock(new AssetLocation(code));
                // A group is listed only if it has a sample casting or resolves to a block. codes
                // and previews grow together, so the picker's index maps straight back to
                // codes[index].
                if (preview == null && mold == null) continue;
                codes.Add(code);
                previews.Add(preview ?? new ItemStack(mold));
            }
            // With no usable groups, an in-game error is shown and no dialog opens.
            if (codes.Count == 0)
            {
                capi.TriggerIngameError(this, "nomolds", Lang.Get("industrialstory:castingsand-nomolds"));
                return;
            }

            moldSelectDialog?.TryClose();
            moldSelectDialog = new GuiDialogBlockEntityRecipeSelector(Lang.Get("industrialstory:castingsand-selectmold"), previews.ToArray(),
                index => capi.Network.SendBlockEntityPacket(Pos, PacketSelectMold, SerializerUtil.Serialize(codes[index])),
                () => { }, Pos, capi);
            moldSelectDialog.TryOpen();
        }
    }
}
