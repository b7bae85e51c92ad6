/*
 * A client dialog for one machine. It shows the machine inventory as a slot grid, a progress bar,
 * and text listing run state and fluid buffer contents. All status values come from a synced
 * attribute tree that the block entity fills. A listener on that tree refreshes the text and bar
 * while the dialog is open. The dialog claims a free screen position under the
 * "industrialmachinegui" key when opened and releases it when closed.
 */
using System;
using System.Linq;
using System.Text;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
#nullable enable
namespace IndustrialStory.IndustrialMachines;

/// <summary>Inventory and read-only status screen for industrial machines.</summary>
public sealed class GuiDialogIndustrialMachine : GuiDialogBlockEntity
{
    private readonly IndustrialMachineDefinition definition;
    /// <summary>
    /// Chosen when the dialog opens. It decides left or right placement and must be freed on close.
    /// </summary>
    private EnumPosFlag screenPos;
    protected override double FloatyDialogPosition => 0.6;
    protected override double FloatyDialogAlign => 0.8;
    public override double DrawOrder => 0.2;

    public GuiDialogIndustrialMachine(string machineCode, IndustrialMachineDefinition definition, InventoryBase inventory, BlockPos position, SyncedTreeAttribute tree, ICoreClientAPI capi)
        : base(Lang.Get("block-" + machineCode), inventory, position, capi)
    {
        this.definition = definition;
        // When a dialog for this block is already open, no listener is added and Attributes is not
        // set.
        if (IsDuplicate)
        {
            return;
        }
        tree.OnModified.Add(new TreeModifiedListener { listener = OnAttributesModified });
        Attributes = tree;
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        // Reserving the position under the shared key keeps two machine dialogs from opening at
        // the same spot.
        screenPos = GetFreePos("industrialmachinegui");
        OccupyPos("industrialmachinegui", screenPos);
        SetupDialog();
    }

    public override void OnGuiClosed()
    {
        GuiElementItemSlotGrid? grid = SingleComposer?.GetSlotGrid("solidBuffers");
        // The grid is looked up by its "solidBuffers" key and closed before the base closes the
        // dialog.
        grid?.OnGuiClosed(capi);
        base.OnGuiClosed();
        FreePos("industrialmachinegui", screenPos);
    }

    private void SetupDialog()
    {
        int slotCount = Inventory?.Count ?? 0;
        // Uses 1 to 4 columns and a ceiling division for rows. Six slots give 4 columns and 2
        // rows. Zero slots still reserve 1×1 bounds, but no grid is added.
        int columns = Math.Max(1, Math.Min(4, slotCount));
        int rows = Math.Max(1, (slotCount + columns - 1) / columns);
        ElementBounds slotBounds = ElementStdBounds.SlotGrid(EnumDialogArea.None, 12, 42, columns, rows);
        // Each slot row takes 44 px, so the bar and status text sit below the grid. The status
        // height grows by 16 px per buffer.
        ElementBounds progressBounds = ElementBounds.Fixed(12, 48 + rows * 44, 220, 20);
        ElementBounds statusBounds = ElementBounds.Fixed(12, 76 + rows * 44, 250, 44 + definition.buffers.Count * 16);
        ElementBounds inner = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        inner.BothSizing = ElementSizing.FitToChildren;
        inner.WithChildren(slotBounds, progressBounds, statusBounds);
        ElementBounds main = ElementStdBounds.AutosizedMainDialog
            .WithFixedAlignmentOffset(IsRight(screenPos) ? -GuiStyle.DialogToScreenPadding : GuiStyle.DialogToScreenPadding, 0)
            .WithAlignment(IsRight(screenPos) ? EnumDialogArea.RightMiddle : EnumDialogArea.LeftMiddle);
        GuiComposer composer = capi.Gui
            .CreateCompo("industrialmachine" + BlockEntityPosition, main)
            .AddShadedDialogBG(inner)
            .AddDialogTitleBar(DialogTitle, () => TryClose())
            .BeginChildElements(inner);
        if (slotCount > 0)
        {
            composer.AddItemSlotGrid(Inventory!, SendInvPacket, columns, Enumerable.Range(0, slotCount).ToArray(), slotBounds, "solidBuffers");
        }
        SingleComposer = composer
            .AddDynamicCustomDraw(progressBounds, DrawProgress, "progress")
            .AddDynamicText(string.Empty, CairoFont.WhiteDetailText(), statusBounds, "statusText")
            .EndChildElements()
            .Compose(true);
        UpdateStatus();
    }

    private void OnAttributesModified()
    {
        // Updates that arrive while the dialog is closed are ignored. SetupDialog refreshes
        // everything when it opens.
        if (!IsOpened())
        {
            return;
        }
        UpdateStatus();
        SingleComposer?.GetCustomDraw("progress")?.Redraw();
    }

    private void UpdateStatus()
    {
        StringBuilder builder = new();
        // A missing "isRunning" key reads as false, which shows "Idle".
        builder.Append(Attributes.GetBool("isRunning") ? "Running" : "Idle");
        string? reason = Attributes.GetString("pauseReason");
        if (!string.IsNullOrEmpty(reason))
        {
            builder.Append(" (" + reason + ")");
        }
        // Only liquid and gas buffers are listed, using the label when set and otherwise the id.
        foreach (IndustrialBufferDefinition buffer in definition.buffers.Where(candidate => candidate.kind != IndustrialBufferKind.Solid))
        {
            string mediumCode = Attributes.GetString(buffer.id + "Code", "empty");
            double litres = Attributes.GetDouble(buffer.id + "Litres");
            builder.Append('\n').Append(buffer.label ?? buffer.id).Append(": ")
                .Append(litres.ToString("0.##")).Append(" L ").Append(mediumCode);
        }
        SingleComposer?.GetDynamicText("statusText")?.SetNewText(builder.ToString());
    }

    private void DrawProgress(Context context, ImageSurface surface, ElementBounds bounds)
    {
        // Progress is clamped to 0..1. The track fills the band from 35% to 65% of the height, and
        // 0.4 fills 40% of its width.
        double progress = Math.Clamp(Attributes.GetDouble("progress"), 0, 1);
        context.SetSourceRGBA(1, 1, 1, 0.25);
        context.Rectangle(0, bounds.InnerHeight * 0.35, bounds.InnerWidth, bounds.InnerHeight * 0.3);
        context.Fill();
        context.SetSourceRGBA(0.65, 0.72, 0.35, 0.9);
        context.Rectangle(0, bounds.InnerHeight * 0.35, bounds.InnerWidth * progress, bounds.InnerHeight * 0.3);
        context.Fill();
    }

    private void SendInvPacket(object packet)
        => capi.Network.SendBlockEntityPacket(BlockEntityPosition.X, BlockEntityPosition.Y, BlockEntityPosition.Z, packet);
}
