// Stand-in for the Vintage Story game content (Vintagestory.GameContent): crucibles that smelt ores into metal and pour it, written from the mod's callers.
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// A crucible: the stacks in the furnace's cooking slots melt into one metal (or an alloy of them), each stack giving
    /// 100 units per smelted stack of its combustible props' smelting ratio. Smelted, it turns into the "-smelted" crucible.
    /// </summary>
    public class BlockSmeltingContainer : Block
    {
        public ItemStack[] GetIngredients(IWorldAccessor world, ISlotProvider cookingSlotsProvider)
            => cookingSlotsProvider.Slots.Where(s => !s.Empty).Select(s => s.Itemstack).ToArray();

        /// <summary>The metal the ingredients melt into, and its units; null when any of them does not smelt or the metals make no alloy.</summary>
        public KeyValuePair<ItemStack, int>? GetSmeltResult(IWorldAccessor world, ItemStack[] ingredients)
        {
            var metals = new List<ItemStack>();
            foreach (ItemStack ingredient in ingredients)
            {
                CombustibleProperties props = ingredient.Collectible.CombustibleProps;
                ItemStack smelted = props?.SmeltedStack?.ResolvedItemstack;
                if (smelted == null || props.SmeltingType != EnumSmeltType.Smelt || props.SmeltingRatio <= 0) return null;
                ItemStack metal = smelted.Clone();
                metal.StackSize = (int)(ingredient.StackSize * 100f * smelted.StackSize / props.SmeltingRatio);
                metals.Add(metal);
            }
            if (metals.Count == 0) return null;
            ItemStack output = metals.All(m => m.Id == metals[0].Id && m.Class == metals[0].Class)
                ? metals[0]
                : world.Api.GetMetalAlloys().FirstOrDefault(a => a.Enabled && a.Matches(metals.ToArray()))?.Output.ResolvedItemstack;
            if (output == null) return null;
            output = output.Clone();
            output.StackSize = 1;
            return new KeyValuePair<ItemStack, int>(output, metals.Sum(m => m.StackSize));
        }

        public override bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack)
            => outputStack == null && GetSmeltResult(world, GetIngredients(world, cookingSlotsProvider)) != null;

        public override float GetMeltingPoint(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
            => GetIngredients(world, cookingSlotsProvider).Select(s => (float)(s.Collectible.CombustibleProps?.MeltingPoint ?? 0)).DefaultIfEmpty(0).Max();

        public override float GetMeltingDuration(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
            => GetIngredients(world, cookingSlotsProvider).Sum(s => s.Collectible.CombustibleProps is { } p ? p.MeltingDuration * s.StackSize / Math.Max(1, p.SmeltingRatio) : 0);

        public override void DoSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ItemSlot outputSlot)
        {
            ItemStack[] ingredients = GetIngredients(world, cookingSlotsProvider);
            if (GetSmeltResult(world, ingredients) is not { } result) return;
            Block smelted = world.GetBlock(new AssetLocation(Code.Domain, FirstCodePart() + "-smelted"));
            if (smelted == null) return;
            var stack = new ItemStack(smelted);
            BlockSmeltedContainer.SetContents(stack, result.Key, result.Value);
            stack.Collectible.SetTemperature(world, stack, ingredients[0].Collectible.GetTemperature(world, ingredients[0]));
            PutOutput(stack, cookingSlotsProvider, inputSlot, outputSlot);
        }

        /// <summary>Puts the made stack in the output slot and empties the input and cooking slots.</summary>
        internal static void PutOutput(ItemStack stack, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ItemSlot outputSlot)
        {
            outputSlot.Itemstack = stack;
            inputSlot.Itemstack = null;
            foreach (ItemSlot slot in cookingSlotsProvider.Slots) slot.Itemstack = null;
            inputSlot.MarkDirty();
            outputSlot.MarkDirty();
        }

        public string GetOutputText(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
            => GetSmeltResult(world, GetIngredients(world, cookingSlotsProvider)) is { } result
                ? Lang.Get("Will create {0} units of {1}", result.Value, result.Key.GetName())
                : null;
    }

    /// <summary>A crucible of molten metal: its contents are the metal stack ("output") and its units.</summary>
    public class BlockSmeltedContainer : Block
    {
        public KeyValuePair<ItemStack, int> GetContents(IWorldAccessor world, ItemStack stack)
        {
            ItemStack output = stack.Attributes.GetItemstack("output");
            output?.ResolveBlockOrItem(world);
            return new KeyValuePair<ItemStack, int>(output, stack.Attributes.GetInt("units"));
        }

        public static void SetContents(ItemStack containerStack, ItemStack output, int units)
        {
            containerStack.Attributes.SetItemstack("output", output);
            containerStack.Attributes.SetInt("units", units);
        }

        public const int PourUnitsPerStep = 10;

        /// <summary>Held against a block whose entity takes liquid metal, the crucible starts pouring into it.</summary>
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // This stub never checks temperature. The game refuses to pour metal that has cooled
            // below its melting point, but here pouring starts at any heat.
            if (blockSel != null && byEntity.World.BlockAccessor.GetBlockEntity(blockSel.Position) is ILiquidMetalSink { CanReceiveAny: true } sink
                && GetContents(byEntity.World, slot.Itemstack).Key != null)
            {
                sink.BeginFill(blockSel.HitPosition);
                handling = EnumHandHandling.PreventDefault;
                return;
            }
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }

        /// <summary>On the server, pours up to PourUnitsPerStep units at the crucible's temperature each step while the sink takes them;
        /// emptied, the crucible turns into its emptiedBlockCode block and the pour is over.</summary>
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            IWorldAccessor world = byEntity.World;
            if (blockSel == null || world.BlockAccessor.GetBlockEntity(blockSel.Position) is not ILiquidMetalSink sink) return false;
            if (world.Side == EnumAppSide.Client) return true;
            var (metal, units) = GetContents(world, slot.Itemstack);
            if (metal == null || !sink.CanReceive(metal)) return false;
            int offer = Math.Min(units, PourUnitsPerStep), left = offer;
            sink.ReceiveLiquidMetal(metal, ref left, GetTemperature(world, slot.Itemstack));
            units -= offer - left;
            if (units > 0) SetContents(slot.Itemstack, metal, units);
            else
            {
                slot.Itemstack = new ItemStack(world.GetBlock(AssetLocation.Create(Attributes["emptiedBlockCode"].AsString(), Code.Domain)));
                sink.OnPourOver();
            }
            slot.MarkDirty();
            return units > 0 && left < offer;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            if (byEntity.World.Side == EnumAppSide.Server && blockSel != null && byEntity.World.BlockAccessor.GetBlockEntity(blockSel.Position) is ILiquidMetalSink sink) sink.OnPourOver();
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            var (output, units) = GetContents(world, inSlot.Itemstack);
            if (output != null) dsc.AppendLine(Lang.Get("{0} units of {1}", units, output.GetName()));
        }
    }
}
