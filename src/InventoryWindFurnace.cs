/*
 * Holds a nine-slot furnace inventory whose behavior depends on what sits in the crucible slot,
 * slot 1. Slots 3 to 6 are also exposed through a separate cooking-slot array. When the crucible
 * slot changes to something that is not a cooking container, their contents are spawned into the
 * world at the furnace position. In that state, automatic slot placement avoids slots 2 to 6, and
 * the output text is chosen by the kind of container in slot 1. Loading from tree attributes
 * rebuilds the cooking-slot array from the loaded slots.
 */
using System;
using System.Collections.Generic;
using IndustrialStory.Patches;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// <summary>
    /// The Wind Furnace inventory: coke fuel in the first slot, a graphite crucible in the
    /// second, an output slot, four cooking slots and two further output slots.
    /// </summary>
    public class InventoryWindFurnace : InventoryBase, ISlotProvider
    {
        private ItemSlot[] slots;
        private ItemSlot[] cookingSlots;

        public BlockPos pos;

        public ItemSlot[] CookingSlots { get { return cookingSlots; } }
        /// <summary>
        /// Both properties return the four cooking slots, not all nine.
        /// </summary>
        public ItemSlot[] Slots { get { return cookingSlots; } }

        public bool HaveCookingContainer
        {
            get
            {
                // True for a smelting container or for anything that provides its own cooking
                // slots; an empty crucible slot gives false.
                var coll = slots[1].Itemstack?.Collectible;
                return coll is BlockSmeltingContainer || coll is IHasCookingSlots;
            }
        }

        public override int Count => slots.Length;

        public override ItemSlot this[int slotId]
        {
            get
            {
                // Out-of-range reads yield null, while writes throw.
                if (slotId < 0 || slotId >= Count) return null;
                return slots[slotId];
            }
            set
            {
                if (slotId < 0 || slotId >= Count) throw new ArgumentOutOfRangeException(nameof(slotId));
                if (value == null) throw new ArgumentNullException(nameof(value));
                slots[slotId] = value;
            }
        }

        public InventoryWindFurnace(string inventoryID, ICoreAPI api) : base(inventoryID, api)
        {
            InitSlots();
        }

        public InventoryWindFurnace(string className, string instanceID, ICoreAPI api) : base(className, instanceID, api)
        {
            InitSlots();
        }

        private void InitSlots()
        {
            slots = GenEmptySlots(9);
            // These entries are the same slot objects as slots[3] to slots[6], so changes made
            // through either array are shared.
            cookingSlots = new[] { slots[3], slots[4], slots[5], slots[6] };

            baseWeight = 4;
        }

        protected override ItemSlot NewSlot(int i)
        {
            if (i == 0) return new ItemSlotSurvival(this);
            if (i == 1) return new ItemSlotInput(this, 2);
            if (i == 2) return new ItemSlotOutput(this);
            if (i == 7 || i == 8) return new ItemSlotOutput(this);
            return new ItemSlot(this);
        }

        public override bool CanContain(ItemSlot sinkSlot, ItemSlot sourceSlot)
        {
            int slotid = GetSlotId(sinkSlot);

            var coll = sourceSlot.Itemstack?.Collectible;
            if (coll == null) return false;

            if (slotid == 0) // Fuel slot
            {
                // Only the base game's coke with a positive burn temperature is accepted as fuel.
                return coll.Code?.Domain == "game" && coll.Code.Path == "coke"
                    && coll.CombustibleProps?.BurnTemperature > 0;
            }

            if (slotid == 1) // Crucible slot
            {
                // An ordinal prefix match, so every item code starting with graphitecrucible fits.
                return coll.Code?.Domain == "industrialstory" && coll.Code.Path.StartsWith("graphitecrucible", StringComparison.Ordinal);
            }

            if (slotid == 2 || slotid == 7 || slotid == 8) return true; // no restrictions to take items out

            return true;
        }

        public override WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op, List<ItemSlot> skipSlots = null)
        {
            if (!HaveCookingContainer)
            {
                // A null list is replaced with a new one; a list that is passed in gets the five
                // slots appended to it.
                if (skipSlots == null) skipSlots = new List<ItemSlot>();
                skipSlots.Add(slots[2]);
                skipSlots.Add(slots[3]);
                skipSlots.Add(slots[4]);
                skipSlots.Add(slots[5]);
                skipSlots.Add(slots[6]);
            }

            return base.GetBestSuitedSlot(sourceSlot, op, skipSlots);
        }

        public override void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null)
        {
            base.DidModifyItemSlot(slot, extractedStack);
            // Taking out the crucible, or swapping in a non-container, empties the cooking slots
            // into the world.
            if (slot == slots[1] && !HaveCookingContainer) DropCookingSlots();
        }

        public void DropCookingSlots()
        {
            // Before pos and Api are set, nothing is dropped and the cooking stacks stay in place.
            if (pos == null || Api == null) return;

            // Items spawn at the block's center.
            Vec3d cpos = pos.ToVec3d().Add(.5, .5, .5);

            for (int i = 0; i < cookingSlots.Length; i++)
            {
                if (cookingSlots[i]?.Itemstack != null)
                {
                    Api.World.SpawnItemEntity(cookingSlots[i].Itemstack, cpos);
                    cookingSlots[i].Itemstack = null;
                }
            }
        }

        public string GetOutputText()
        {
            var stack = slots[1].Itemstack;
            if (stack == null) return null;
            // A cupel gets no output line.
            if (stack.Collectible is BlockCupel) return null;

            if (stack.Collectible is BlockSmeltedContainer smelted
                && MoltenLeadLitharge.IsMoltenLead(Api.World, smelted, stack))
            {
                // Integer division: 25 units of molten lead give 2 litharge, and fewer than 10
                // give no text.
                int units = smelted.GetContents(Api.World, stack).Value / 10;
                return units > 0 ? Lang.Get("Will produce {0} litharge", units) : null;
            }

            if (stack.Collectible is BlockSmeltingContainer smeltingContainer)
            {
                return smeltingContainer.GetOutputText(Api.World, this, slots[1]);
            }

            if (stack.Collectible is BlockCookingContainer cookingContainer)
            {
                return cookingContainer.GetOutputText(Api.World, this, slots[1]);
            }

            return null;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            SlotsToTreeAttributes(slots, tree);
        }

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            List<ItemSlot> modifiedSlots = new List<ItemSlot>();
            slots = SlotsFromTreeAttributes(tree, slots, modifiedSlots);

            // Each changed slot is reported, so loading a state without a cooking container in
            // slot 1 runs the same drop check.
            for (int i = 0; i < modifiedSlots.Count; i++) DidModifyItemSlot(modifiedSlots[i]);

            // Loading reassigns the slots array, so the cooking aliases are rebuilt to point at
            // its entries.
            cookingSlots = new[] { slots[3], slots[4], slots[5], slots[6] };
        }
    }
}
