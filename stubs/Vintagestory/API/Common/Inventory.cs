// Stand-in for the Vintage Story API (Vintagestory.API.Common): item slots and inventories, written from the mod's callers.
using System.Collections;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumMergePriority { AutoMerge }

    public interface ISlotProvider
    {
        ItemSlot[] Slots { get; }
    }

    public class ItemStackMoveOperation
    {
        public int RequestedQuantity;
        public int MovedQuantity;

        public ItemStackMoveOperation(IWorldAccessor world, EnumMouseButton mouseButton, int modifiers, EnumMergePriority currentPriority, int requestedQuantity = 0)
        {
            RequestedQuantity = requestedQuantity;
        }
    }

    public class WeightedSlot
    {
        public ItemSlot slot;
        public float weight;
    }

    /// <summary>One place an item stack can be in.</summary>
    public class ItemSlot
    {
        protected ItemStack itemstack;
        protected InventoryBase inventory;
        public virtual int MaxSlotStackSize { get; set; } = 999999;

        public ItemSlot(InventoryBase inventory) { this.inventory = inventory; }

        public InventoryBase Inventory => inventory;
        public virtual ItemStack Itemstack { get => itemstack; set => itemstack = value; }
        public int StackSize => itemstack?.StackSize ?? 0;
        public virtual bool Empty => itemstack == null;

        public virtual int GetRemainingSlotSpace(ItemStack forItemstack)
            => Math.Max(0, Math.Min(MaxSlotStackSize, forItemstack.Collectible.MaxStackSize) - StackSize);

        public virtual bool CanTake() => true;

        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        {
            if (inventory?.CanContain(this, sourceSlot) == false) return false;
            return itemstack == null || itemstack.Equals(sourceSlot.Inventory?.Api?.World ?? inventory?.Api?.World, sourceSlot.Itemstack, Vintagestory.API.Config.GlobalConstants.IgnoredStackAttributes);
        }

        public virtual bool CanHold(ItemSlot sourceSlot) => inventory?.CanContain(this, sourceSlot) != false;

        public virtual ItemStack TakeOutWhole()
        {
            ItemStack stack = itemstack;
            itemstack = null;
            OnItemSlotModified(stack);
            return stack;
        }

        public virtual ItemStack TakeOut(int quantity)
        {
            if (itemstack == null) return null;
            if (quantity >= itemstack.StackSize) return TakeOutWhole();
            ItemStack split = itemstack.Clone();
            split.StackSize = quantity;
            itemstack.StackSize -= quantity;
            OnItemSlotModified(split);
            return split;
        }

        /// <summary>Moves up to the requested quantity into <paramref name="sinkSlot"/>; returns how many moved.</summary>
        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            var op = new ItemStackMoveOperation(world, EnumMouseButton.Left, 0, EnumMergePriority.AutoMerge, quantity);
            TryPutInto(sinkSlot, ref op);
            return op.MovedQuantity;
        }

        /// <summary>
        /// This stub merges by adding stack sizes after the slot checks, whereas the game's
        /// ItemSlot lets the source stack's collectible decide the merge.
        /// </summary>
        public virtual int TryPutInto(ItemSlot sinkSlot, ref ItemStackMoveOperation op)
        {
            if (itemstack == null || !CanTake() || !sinkSlot.CanTakeFrom(this) || !sinkSlot.CanHold(this)) return 0;
            int room = sinkSlot.Itemstack == null
                ? Math.Min(sinkSlot.MaxSlotStackSize, itemstack.Collectible.MaxStackSize)
                : sinkSlot.GetRemainingSlotSpace(itemstack);
            int moved = Math.Min(Math.Min(op.RequestedQuantity, itemstack.StackSize), room);
            if (moved <= 0) return 0;
            if (sinkSlot.Itemstack == null)
            {
                sinkSlot.Itemstack = itemstack.Clone();
                sinkSlot.Itemstack.StackSize = moved;
            }
            else
            {
                sinkSlot.Itemstack.StackSize += moved;
            }
            itemstack.StackSize -= moved;
            if (itemstack.StackSize <= 0) itemstack = null;
            op.MovedQuantity += moved;
            sinkSlot.OnItemSlotModified(sinkSlot.Itemstack);
            OnItemSlotModified(null);
            return moved;
        }

        public virtual void MarkDirty()
        {
            inventory?.DidModifyItemSlot(this);
        }

        public virtual void OnItemSlotModified(ItemStack sinkStack)
        {
            inventory?.DidModifyItemSlot(this, sinkStack);
        }

        public override string ToString() => "Slot(" + (itemstack?.ToString() ?? "empty") + ")";
    }

    public class ItemSlotSurvival : ItemSlot
    {
        public ItemSlotSurvival(InventoryBase inventory) : base(inventory) { }
    }

    public class ItemSlotInput : ItemSlot
    {
        public ItemSlotInput(InventoryBase inventory, int outputSlotId) : base(inventory) { }
    }

    public class ItemSlotOutput : ItemSlot
    {
        public ItemSlotOutput(InventoryBase inventory) : base(inventory) { }
        public override bool CanHold(ItemSlot sourceSlot) => false;
        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => false;
    }

    /// <summary>A slot that belongs to no inventory.</summary>
    public class DummySlot : ItemSlot
    {
        public DummySlot() : base(null) { }
        public DummySlot(ItemStack stack) : base(null) { itemstack = stack; }
    }

    /// <summary>A set of slots with an id, saved to and loaded from a tree.</summary>
    public abstract class InventoryBase : IInventory
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public string className;
        public string instanceID;
        public float baseWeight;
        public event Action<int> SlotModified;

        protected InventoryBase(string className, string instanceID, ICoreAPI api)
        {
            this.className = className;
            this.instanceID = instanceID;
            Api = api;
        }

        protected InventoryBase(string inventoryID, ICoreAPI api)
        {
            if (inventoryID != null)
            {
                int dash = inventoryID.IndexOf('-');
                className = dash < 0 ? inventoryID : inventoryID.Substring(0, dash);
                instanceID = dash < 0 ? null : inventoryID.Substring(dash + 1);
            }
            Api = api;
        }

        public virtual string InventoryID => className + "-" + instanceID;
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }

        public virtual void LateInitialize(string inventoryID, ICoreAPI api)
        {
            Api = api;
            int dash = inventoryID.IndexOf('-');
            className = dash < 0 ? inventoryID : inventoryID.Substring(0, dash);
            instanceID = dash < 0 ? null : inventoryID.Substring(dash + 1);
            ResolveBlocksOrItems();
        }

        public virtual void ResolveBlocksOrItems()
        {
            if (Api == null) return;
            foreach (ItemSlot slot in this)
            {
                if (slot.Itemstack != null && !slot.Itemstack.ResolveBlockOrItem(Api.World)) slot.Itemstack = null;
            }
        }

        protected virtual ItemSlot NewSlot(int slotId) => new ItemSlotSurvival(this);

        public ItemSlot[] GenEmptySlots(int quantity)
        {
            var slots = new ItemSlot[quantity];
            for (int i = 0; i < quantity; i++) slots[i] = NewSlot(i);
            return slots;
        }

        public int GetSlotId(ItemSlot slot)
        {
            for (int i = 0; i < Count; i++) if (this[i] == slot) return i;
            return -1;
        }

        public virtual bool CanContain(ItemSlot sinkSlot, ItemSlot sourceSlot) => true;

        public virtual float GetSuitability(ItemSlot sourceSlot, ItemSlot targetSlot, bool isMerge) => isMerge ? baseWeight + 3 : baseWeight + 1;

        /// <summary>The slot that would best take the source slot's stack: a slot already holding the same stack before an empty one.</summary>
        public virtual WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null)
        {
            var best = new WeightedSlot();
            foreach (ItemSlot slot in this)
            {
                if (skipSlots != null && skipSlots.Contains(slot)) continue;
                if (!slot.CanHold(sourceSlot)) continue;
                bool merge = slot.Itemstack != null;
                if (merge && (!slot.CanTakeFrom(sourceSlot) || slot.GetRemainingSlotSpace(sourceSlot.Itemstack) <= 0)) continue;
                float weight = GetSuitability(sourceSlot, slot, merge);
                if (best.slot == null || weight > best.weight)
                {
                    best.slot = slot;
                    best.weight = weight;
                }
            }
            return best;
        }

        public Func<BlockFacing, ItemSlot, ItemSlot> OnGetAutoPushIntoSlot;
        public Func<BlockFacing, ItemSlot> OnGetAutoPullFromSlot;

        public virtual void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null)
        {
            int slotId = GetSlotId(slot);
            SlotModified?.Invoke(slotId);
        }

        /// <summary>
        /// maxStackSize is ignored in this stub, so each stack drops whole, whereas in the game a
        /// positive value splits each stack into drops no larger than that size.
        /// </summary>
        public virtual void DropAll(Vec3d pos, int maxStackSize = 0)
        {
            foreach (ItemSlot slot in this)
            {
                if (slot.Itemstack == null) continue;
                Api.World.SpawnItemEntity(slot.Itemstack, pos);
                slot.Itemstack = null;
                slot.MarkDirty();
            }
        }

        public virtual void DiscardAll()
        {
            foreach (ItemSlot slot in this) slot.Itemstack = null;
        }

        public abstract void FromTreeAttributes(ITreeAttribute tree);
        public abstract void ToTreeAttributes(ITreeAttribute tree);

        /// <summary>Writes the slots as "slots" / "qslots" into the tree.</summary>
        public void SlotsToTreeAttributes(ItemSlot[] slots, ITreeAttribute tree)
        {
            tree.SetInt("qslots", slots.Length);
            var slotsTree = new TreeAttribute();
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i].Itemstack != null) slotsTree.SetItemstack(i.ToString(), slots[i].Itemstack.Clone());
            }
            tree["slots"] = slotsTree;
        }

        /// <summary>Reads the slots back from the tree into the given slots, noting each slot whose contents changed.</summary>
        public ItemSlot[] SlotsFromTreeAttributes(ITreeAttribute tree, ItemSlot[] slots = null, List<ItemSlot> modifiedSlots = null)
        {
            int quantity = tree.GetInt("qslots");
            if (slots == null || slots.Length != quantity)
            {
                ItemSlot[] fresh = GenEmptySlots(quantity);
                if (slots != null) for (int i = 0; i < Math.Min(slots.Length, quantity); i++) fresh[i] = slots[i];
                slots = fresh;
            }
            var slotsTree = tree.GetTreeAttribute("slots");
            for (int i = 0; i < slots.Length; i++)
            {
                ItemStack newStack = slotsTree?.GetItemstack(i.ToString());
                if (newStack != null && Api?.World != null) newStack.ResolveBlockOrItem(Api.World);
                ItemStack oldStack = slots[i].Itemstack;
                bool changed = (oldStack == null) != (newStack == null)
                    || (oldStack != null && (oldStack.StackSize != newStack.StackSize || !oldStack.Equals(Api?.World, newStack)));
                slots[i].Itemstack = newStack;
                if (changed) modifiedSlots?.Add(slots[i]);
            }
            return slots;
        }

        public IEnumerator<ItemSlot> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public delegate ItemSlot NewSlotDelegate(int slotId, InventoryGeneric self);

    /// <summary>An inventory of a fixed number of slots.</summary>
    public class InventoryGeneric : InventoryBase
    {
        protected ItemSlot[] slots = System.Array.Empty<ItemSlot>();
        private NewSlotDelegate onNewSlot;

        public InventoryGeneric(ICoreAPI api) : base((string)null, api) { }

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, NewSlotDelegate onNewSlot = null)
            : base(invId, api)
        {
            this.onNewSlot = onNewSlot;
            slots = GenEmptySlots(quantitySlots);
        }

        public void Init(int quantitySlots, string className, string instanceId, NewSlotDelegate onNewSlot = null)
        {
            this.className = className;
            this.instanceID = instanceId;
            this.onNewSlot = onNewSlot;
            slots = GenEmptySlots(quantitySlots);
        }

        public override int Count => slots.Length;

        public override ItemSlot this[int slotId]
        {
            get => slotId < 0 || slotId >= slots.Length ? null : slots[slotId];
            set => slots[slotId] = value;
        }

        protected override ItemSlot NewSlot(int slotId) => onNewSlot != null ? onNewSlot(slotId, this) : new ItemSlotSurvival(this);

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            var modified = new List<ItemSlot>();
            slots = SlotsFromTreeAttributes(tree, slots, modified);
        }

        public override void ToTreeAttributes(ITreeAttribute tree) => SlotsToTreeAttributes(slots, tree);
    }
}
