/*
 * Holds four ingredient slots for a blast furnace: two ore slots, one fuel slot and one flux slot.
 * Each slot accepts a stack only when BlastFurnaceIngredientCategory, using the mod system's blast
 * furnace recipe registry, says the stack fits that slot's role. Automated inserters can push only
 * through horizontal faces and only items that classify as some ingredient, and nothing can be
 * auto-pulled out. Initialize has to give the inventory the block position and late-initialize it
 * before the inventory is used.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory;

public class BlockEntityBlastFurnaceHopper : BlockEntityOpenableContainer
{
    public const int SlotCount = 4;
    private const string InventoryId = "industrialstoryblastfurnacehopper-0";

    /// <summary>
    /// The array index is the slot id, so reordering it changes which slot takes which ingredient.
    /// Its length must match SlotCount or some slots get no role.
    /// </summary>
    private static readonly EnumBlastFurnaceIngredient[] SlotRoles =
    [
        EnumBlastFurnaceIngredient.Ore,
        EnumBlastFurnaceIngredient.Ore,
        EnumBlastFurnaceIngredient.Fuel,
        EnumBlastFurnaceIngredient.Flux
    ];

    private readonly InventoryGeneric inventory;
    private GuiDialogBlockEntity? clientDialog;

    public override InventoryBase Inventory => inventory;
    public override string InventoryClassName => "industrialstoryblastfurnacehopper";

    /// <summary>
    /// Ids outside the array fall back to None. For example, slot 4 or slot -1 gives None, and slot
    /// 2 gives Fuel.
    /// </summary>
    public static EnumBlastFurnaceIngredient RoleForSlot(int slotId) =>
        slotId >= 0 && slotId < SlotRoles.Length ? SlotRoles[slotId] : EnumBlastFurnaceIngredient.None;

    /// <summary>
    /// Looked up again on every access and null until Initialize sets Api, so role checks made
    /// before then pass a null registry.
    /// </summary>
    private BlastFurnaceRecipeRegistry? Registry =>
        Api?.ModLoader?.GetModSystem<IndustrialStoryModSystem>(true)?.BlastFurnaceRecipeRegistry;

    public BlockEntityBlastFurnaceHopper()
    {
        // NewSlot is called once per slot id, so each slot is built with its fixed role from
        // SlotRoles.
        inventory = new InventoryGeneric(SlotCount, InventoryId, null, NewSlot);
        inventory.OnGetAutoPushIntoSlot = GetAutoPushIntoSlot;
        // Returning null for every face stops any automated extraction.
        inventory.OnGetAutoPullFromSlot = _ => null;
        // The Api check skips MarkDirty for slot changes made before Initialize has run.
        inventory.SlotModified += _ => { if (Api != null) MarkDirty(); };
    }

    private ItemSlot NewSlot(int slotId, InventoryGeneric self) =>
        new ItemSlotBlastFurnaceRole(self, this, RoleForSlot(slotId));

    private ItemSlot? GetAutoPushIntoSlot(BlockFacing atBlockFace, ItemSlot fromSlot)
    {
        if (atBlockFace == null || !atBlockFace.IsHorizontal) return null;
        // A stack that classifies as None is refused before a slot is chosen. GetBestSuitedSlot
        // then picks only among slots whose role check accepts the stack.
        if (BlastFurnaceIngredientCategory.Classify(Registry, fromSlot?.Itemstack) == EnumBlastFurnaceIngredient.None) return null;
        return inventory.GetBestSuitedSlot(fromSlot).slot;
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        inventory.Pos = Pos;
        // The inventory id includes the block coordinates, for example
        // "industrialstoryblastfurnacehopper-10/64/-3".
        inventory.LateInitialize($"{InventoryClassName}-{Pos.X}/{Pos.Y}/{Pos.Z}", api);
    }

    public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
    {
        if (Api.Side == EnumAppSide.Client)
        {
            // Only the client opens the dialog, but returning true on both sides marks the click
            // as handled.
            toggleInventoryDialogClient(byPlayer, () =>
            {
                clientDialog = new GuiDialogBlockEntityInventory(Lang.Get("industrialstory:blastfurnacehopper-title"), Inventory, Pos, SlotCount, (ICoreClientAPI)Api);
                return clientDialog;
            });
        }
        return true;
    }

    public override void GetBlockInfo(IPlayer? forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        bool any = false;
        for (int i = 0; i < SlotCount; i++)
        {
            var slot = inventory[i];
            if (slot.Empty) continue;
            any = true;
            // The role key is the lowercased enum name, so Ore looks up
            // "industrialstory:blastfurnacehopper-role-ore".
            dsc.AppendLine(Lang.Get("industrialstory:blastfurnacehopper-slot", Lang.Get("industrialstory:blastfurnacehopper-role-" + RoleForSlot(i).ToString().ToLowerInvariant()), slot.StackSize, slot.Itemstack.GetName()));
        }
        if (!any) dsc.AppendLine(Lang.Get("industrialstory:blastfurnacehopper-empty"));
    }

    private sealed class ItemSlotBlastFurnaceRole(InventoryBase inventory, BlockEntityBlastFurnaceHopper owner, EnumBlastFurnaceIngredient role)
        : ItemSlot(inventory)
    {
        /// <summary>
        /// Both direct placement and merging check the role first, so a wrong ingredient never
        /// reaches the base-class checks.
        /// </summary>
        public override bool CanHold(ItemSlot sourceSlot) => Accepts(sourceSlot) && base.CanHold(sourceSlot);
        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) =>
            Accepts(sourceSlot) && base.CanTakeFrom(sourceSlot, priority);

        private bool Accepts(ItemSlot? sourceSlot) =>
            BlastFurnaceIngredientCategory.Accepts(owner.Registry, role, sourceSlot?.Itemstack);
    }
}
