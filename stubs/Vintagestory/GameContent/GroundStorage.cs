// Stand-in for the Vintage Story game content (Vintagestory.GameContent): stacks stored on the ground, coal piles and liquid containers, written from the mod's callers.
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A ground storage or coal pile block: right-click puts the held stack down, or takes the last one back with an empty hand.</summary>
    public class BlockGroundStorage : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityGroundStorage storage ? storage.OnPlayerInteractStart(byPlayer, blockSel) : base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    /// <summary>Shift-right-clicking a surface with the stack puts it down there in a new ground storage (the server places it).</summary>
    public class CollectibleBehaviorGroundStorable : CollectibleBehavior
    {
        public CollectibleBehaviorGroundStorable(CollectibleObject collObj) : base(collObj) { }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            IBlockAccessor blocks = byEntity.World.BlockAccessor;
            if (blockSel == null || !byEntity.Controls.ShiftKey || blocks.GetBlock(blockSel.Position) is BlockGroundStorage) return;
            BlockPos pos = blockSel.Position.AddCopy(blockSel.Face);
            Block storage = byEntity.World.GetBlock(new AssetLocation("groundstorage"));
            if (!blocks.GetBlock(pos).IsReplacableBy(storage)) return;
            handHandling = EnumHandHandling.PreventDefault;
            handling = EnumHandling.PreventSubsequent;
            if (byEntity.World.Side != EnumAppSide.Server) return;
            blocks.SetBlock(storage.BlockId, pos);
            (blocks.GetBlockEntity(pos) as BlockEntityGroundStorage)?.OnPlayerInteractStart(((EntityPlayer)byEntity).Player, blockSel);
        }
    }

    /// <summary>
    /// Up to four stacks lying on the ground. Once ignited, fuel among them burns (one game minute per second of its burn
    /// duration) and, burnt out, the pile is gone. A furnace next to it may tick it instead of its own clock.
    /// </summary>
    public class BlockEntityGroundStorage : BlockEntity, IIgnitable, IExternalTickable
    {
        public InventoryGeneric Inventory;
        public bool IsBurning;
        protected double burnStartTotalHours;
        private bool externallyTicked;

        public BlockEntityGroundStorage() { Inventory = new InventoryGeneric(4, "groundstorage", null, null); }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize("groundstorage-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
            Inventory.Pos = Pos;
            if (api.Side == EnumAppSide.Server) RegisterGameTickListener(dt => { if (!externallyTicked) OnExternalTick(dt); }, 3000);
        }

        public bool OnPlayerInteractStart(IPlayer player, BlockSelection bs)
        {
            ItemSlot hand = player.InventoryManager.ActiveHotbarSlot;
            if (!hand.Empty)
            {
                ItemSlot target = Inventory.FirstOrDefault(s => !s.Empty && s.CanTakeFrom(hand)) ?? Inventory.FirstOrDefault(s => s.Empty);
                if (target == null || hand.TryPutInto(Api.World, target, hand.StackSize) == 0) return false;
            }
            else
            {
                ItemSlot last = Inventory.LastOrDefault(s => !s.Empty);
                if (last == null) return false;
                if (!player.InventoryManager.TryGiveItemstack(last.Itemstack)) Api.World.SpawnItemEntity(last.Itemstack, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                last.Itemstack = null;
            }
            hand.MarkDirty();
            MarkDirty(true);
            return true;
        }

        /// <summary>Game hours the stored fuel burns for in all.</summary>
        public float BurnHours => Inventory.Where(s => !s.Empty).Sum(s => s.StackSize * (s.Itemstack.Collectible.CombustibleProps?.BurnDuration ?? 0)) / 60f;

        /// <summary>Game hours of burning left, seen from the given time.</summary>
        public float GetHoursLeft(double startTotalHours) => IsBurning ? (float)Math.Max(0, burnStartTotalHours + BurnHours - startTotalHours) : 0;

        /// <summary>Burns on; once burnt out, the fuel and the pile are gone.</summary>
        public void OnExternalTick(float dt)
        {
            if (!IsBurning || GetHoursLeft(Api.World.Calendar.TotalHours) > 0) return;
            IsBurning = false;
            Inventory.DiscardAll();
            Api.World.BlockAccessor.SetBlock(0, Pos);
        }

        public void SetExternallyTicked() => externallyTicked = true;
        public void SetInternallyTicked() => externallyTicked = false;

        public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
            => IsBurning || BurnHours <= 0 ? EnumIgniteState.NotIgnitablePreventDefault : secondsIgniting > 3 ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;

        public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
        {
            handling = EnumHandling.PreventDefault;
            IsBurning = true;
            burnStartTotalHours = Api.World.Calendar.TotalHours;
            MarkDirty(true);
        }

        public EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting) => EnumIgniteState.NotIgnitable;

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            base.OnBlockBroken(byPlayer);
            if (Api.Side == EnumAppSide.Server && !IsBurning) Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var inv = new TreeAttribute();
            Inventory.ToTreeAttributes(inv);
            tree["inventory"] = inv;
            tree.SetBool("burning", IsBurning);
            tree.SetDouble("burnStartTotalHours", burnStartTotalHours);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            Inventory.Api ??= worldAccessForResolve.Api;
            Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
            IsBurning = tree.GetBool("burning");
            burnStartTotalHours = tree.GetDouble("burnStartTotalHours");
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (ItemSlot slot in Inventory.Where(s => !s.Empty))
            {
                dsc.AppendLine(slot.StackSize + "x " + slot.Itemstack.GetName());
                slot.Itemstack.Collectible.GetHeldItemInfo(slot, dsc, Api.World, false);
            }
            if (IsBurning) dsc.AppendLine(Lang.Get("Burning, {0:0.#} hours left", GetHoursLeft(Api.World.Calendar.TotalHours)));
        }
    }

    /// <summary>A pile of coal or charcoal, kept and burnt as a ground storage.</summary>
    public class BlockEntityCoalPile : BlockEntityGroundStorage { }

    /// <summary>How a liquid is held by water-tight containers.</summary>
    public class WaterTightContainableProps
    {
        public bool Containable;
        public float ItemsPerLitre = 1;
    }

    /// <summary>A container (bucket, jug) holding one liquid, as a stack in its "contents"; its capacity is the attribute capacityLitres.</summary>
    public class BlockLiquidContainerBase : Block
    {
        public virtual float CapacityLitres => Attributes?["capacityLitres"].AsFloat(10) ?? 10;

        /// <summary>The liquid properties of a stack (its attribute waterTightContainerProps), or null.</summary>
        public static WaterTightContainableProps GetContainableProps(ItemStack stack)
        {
            JsonObject props = stack?.ItemAttributes?["waterTightContainerProps"];
            return props?.Exists == true ? props.AsObject<WaterTightContainableProps>(null, stack.Collectible.Code.Domain) : null;
        }

        public ItemStack GetContent(ItemStack containerStack)
        {
            ItemStack content = (containerStack.Attributes["contents"] as ITreeAttribute)?.GetItemstack("0");
            if (content != null && api != null) content.ResolveBlockOrItem(api.World);
            return content;
        }

        public void SetContent(ItemStack containerStack, ItemStack content)
        {
            if (content == null) { containerStack.Attributes.RemoveAttribute("contents"); return; }
            var contents = new TreeAttribute();
            contents.SetItemstack("0", content);
            containerStack.Attributes["contents"] = contents;
        }

        public float GetCurrentLitres(ItemStack containerStack)
        {
            ItemStack content = GetContent(containerStack);
            return content == null ? 0 : content.StackSize / (GetContainableProps(content)?.ItemsPerLitre ?? 1);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            ItemStack content = GetContent(inSlot.Itemstack);
            dsc.AppendLine(content == null ? Lang.Get("Empty") : Lang.Get("Contents: {0:0.##} litres of {1}", GetCurrentLitres(inSlot.Itemstack), content.GetName()));
        }

        /// <summary>Pours up to desiredLitres of the liquid in, if it is the same liquid (or the container is empty); returns the items moved.</summary>
        public int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, float desiredLitres)
        {
            WaterTightContainableProps props = GetContainableProps(liquidStack);
            if (props == null) return 0;
            ItemStack content = GetContent(containerStack);
            if (content != null && !content.Equals(api?.World, liquidStack, GlobalConstants.IgnoredStackAttributes)) return 0;
            float roomLitres = CapacityLitres - GetCurrentLitres(containerStack);
            int moved = (int)Math.Min(liquidStack.StackSize, Math.Round(Math.Min(desiredLitres, roomLitres) * props.ItemsPerLitre));
            if (moved <= 0) return 0;
            content ??= liquidStack.GetEmptyClone();
            content.StackSize += moved;
            SetContent(containerStack, content);
            return moved;
        }
    }
}
