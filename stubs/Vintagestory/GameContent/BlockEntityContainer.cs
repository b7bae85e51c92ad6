// Stand-in for the Vintage Story game content (Vintagestory.GameContent): block entities holding an inventory, their dialogs,
// and the firepit placement of held containers, written from the mod's callers.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A block entity with an inventory: saved in its tree, dropped when the block breaks.</summary>
    public abstract class BlockEntityContainer : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos, api);
            Inventory.Pos = Pos;
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api.Side == EnumAppSide.Server) Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            base.OnBlockBroken(byPlayer);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var inventoryTree = new TreeAttribute();
            Inventory.ToTreeAttributes(inventoryTree);
            tree["inventory"] = inventoryTree;
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
        }
    }

    public delegate GuiDialogBlockEntity CreateDialogDelegate();

    /// <summary>A container the player opens with a right click: its dialog opens on the client and tells the server.</summary>
    public abstract class BlockEntityOpenableContainer : BlockEntityContainer
    {
        public const int OpenPacketId = 1000, ClosePacketId = 1001;
        protected GuiDialogBlockEntity invDialog;

        public abstract bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel);

        protected void toggleInventoryDialogClient(IPlayer byPlayer, CreateDialogDelegate onCreateDialog)
        {
            if (invDialog != null)
            {
                invDialog.TryClose();
                return;
            }
            invDialog = onCreateDialog();
            invDialog.OnClosed += () => invDialog = null;
            if (invDialog.TryOpen()) ((ICoreClientAPI)Api).Network.SendBlockEntityPacket(Pos, OpenPacketId);
            else invDialog = null;
        }

        /// <summary>The server closes the player's dialog.</summary>
        public override void OnReceivedServerPacket(int packetid, byte[] data)
        {
            base.OnReceivedServerPacket(packetid, data);
            if (packetid == ClosePacketId) invDialog?.TryClose();
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            invDialog?.TryClose();
        }
    }

    /// <summary>A dialog of a block entity's slots, in a grid of the given columns.</summary>
    public class GuiDialogBlockEntityInventory : GuiDialogBlockEntity
    {
        public GuiDialogBlockEntityInventory(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, int cols, ICoreClientAPI capi)
            : base(dialogTitle, inventory, blockEntityPos, capi)
        {
            if (IsDuplicate) return;
            int rows = (inventory.Count + cols - 1) / cols;
            SingleComposer = capi.Gui.CreateCompo("blockentityinventory" + blockEntityPos, ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddDialogTitleBar(dialogTitle, () => TryClose())
                .AddItemSlotGrid(inventory, DoSendPacket, cols, null, ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 30, cols, rows), "slotgrid")
                .Compose();
        }
    }

    public class InFirePitProps
    {
        public ModelTransform Transform;
    }
}
