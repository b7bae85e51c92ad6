/*
 * Shows a furnace's slots and a status text built from a synced tree attribute that the block
 * entity keeps up to date. The constructor subscribes to changes of that tree, and each change
 * rewrites the status text while the dialog is open. Opening the dialog composes a three-column
 * grid over every inventory slot and fills the text once. Slot actions are sent as block entity
 * packets to the furnace's position.
 */
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// <summary>The furnace's slots and its temperatures, fuel and smelting progress, as its block entity writes them.</summary>
    public class GuiDialogBrickFurnace : GuiDialogBlockEntity
    {
        public GuiDialogBrickFurnace(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, SyncedTreeAttribute tree, ICoreClientAPI capi)
            : base(dialogTitle, inventory, blockEntityPos, capi)
        {
            // A duplicate dialog returns before subscribing, so it takes no tree updates.
            if (IsDuplicate) return;
            tree.OnModified.Add(new TreeModifiedListener { listener = OnAttributesModified });
            Attributes = tree;
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            ElementBounds slotBounds = ElementStdBounds.SlotGrid(EnumDialogArea.None, 12, 42, 3, 3);
            ElementBounds textBounds = ElementBounds.Fixed(12, 190, 260, 120);
            ElementBounds inner = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            inner.BothSizing = ElementSizing.FitToChildren;
            inner.WithChildren(slotBounds, textBounds);
            SingleComposer = capi.Gui
                .CreateCompo("windfurnace" + BlockEntityPosition, ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.RightMiddle))
                .AddShadedDialogBG(inner)
                .AddDialogTitleBar(DialogTitle, () => TryClose())
                .BeginChildElements(inner)
                .AddItemSlotGrid(Inventory, SendInvPacket, 3, Enumerable.Range(0, Inventory.Count).ToArray(), slotBounds, "slots")
                .AddDynamicText(string.Empty, CairoFont.WhiteDetailText(), textBounds, "status")
                .EndChildElements()
                .Compose(true);
            // The status element is composed empty, so it is filled at once instead of waiting for
            // the next tree change.
            UpdateStatus();
        }

        private void OnAttributesModified()
        {
            // Changes that arrive while the dialog is closed are skipped, and the next opening
            // refills the text.
            if (IsOpened()) UpdateStatus();
        }

        private void UpdateStatus() => SingleComposer?.GetDynamicText("status")?.SetNewText(StatusText(Attributes));

        /// <summary>
        /// Each line reads one tree key and truncates it to a whole number, and a missing float
        /// reads as 0. The cooking-slot line appears only when haveCookingContainer is positive,
        /// and outputText is appended only when it is non-empty.
        /// </summary>
        protected virtual string StatusText(ITreeAttribute a)
        {
            StringBuilder text = new StringBuilder(Lang.Get("industrialstory:furnace-temperature", (int)a.GetFloat("furnaceTemperature")));
            text.Append('\n').Append(Lang.Get("industrialstory:furnace-oretemperature", (int)a.GetFloat("oreTemperature")));
            text.Append('\n').Append(Lang.Get("industrialstory:furnace-fuel", (int)a.GetFloat("fuelBurnTime"), (int)a.GetFloat("maxFuelBurnTime")));
            text.Append('\n').Append(Lang.Get("industrialstory:furnace-progress", (int)a.GetFloat("inputStackCookingTime"), (int)a.GetFloat("maxCookTime")));
            if (a.GetInt("haveCookingContainer") > 0) text.Append('\n').Append(Lang.Get("industrialstory:furnace-cookingslots", a.GetInt("quantityCookingSlots")));
            string output = a.GetString("outputText");
            if (!string.IsNullOrEmpty(output)) text.Append('\n').Append(output);
            return text.ToString();
        }

        private void SendInvPacket(object packet)
            => capi.Network.SendBlockEntityPacket(BlockEntityPosition.X, BlockEntityPosition.Y, BlockEntityPosition.Z, packet);
    }
}
