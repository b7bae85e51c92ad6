// Stand-in for the Vintage Story game content (Vintagestory.GameContent): fruiting bushes and the soil that feeds them, written from the mod's callers.
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public enum EnumFruitingBushGrowthState { Young, Vegetative, Flowering, Fruiting, Ripe, DrySuppressed }

    public enum EnumFruitingBushHealthState { Thriving, Healthy, Struggling, Dying }

    /// <summary>The state of a bush that its behavior saves.</summary>
    public class FruitingBushState
    {
        public EnumFruitingBushGrowthState Growthstate;
        public double TransitionHoursLeft;
        public double LastCheckTotalHours;
        public double LastCuttingTakenTotalDays = -99999;
        public string[] Traits = System.Array.Empty<string>();
    }

    /// <summary>
    /// A bush that grows through its stages as game hours pass (Young, Vegetative, Flowering, Fruiting, Ripe, then Vegetative
    /// again); flowering or fruiting on dry soil is suppressed instead. Ripe fruit is harvested by hand, a cutting with a knife.
    /// Properties: growthHours, harvestDuration, yearsBetweenCuttings, fruitStack, cuttingStack.
    /// </summary>
    public class BEBehaviorFruitingBush : BlockEntityBehavior, IHarvestable
    {
        public FruitingBushState BState = new FruitingBushState();
        protected double yearsBetweenCuttings = 1;
        protected float growthHours = 72;
        protected float harvestDuration = 1.5f;
        private ItemStack fruitStack, cuttingStack;

        public BEBehaviorFruitingBush(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            yearsBetweenCuttings = properties?["yearsBetweenCuttings"].AsFloat(1) ?? 1;
            growthHours = properties?["growthHours"].AsFloat(72) ?? 72;
            harvestDuration = properties?["harvestDuration"].AsFloat(1.5f) ?? 1.5f;
            fruitStack = Resolve(properties?["fruitStack"]);
            cuttingStack = Resolve(properties?["cuttingStack"]);
            if (api.Side != EnumAppSide.Server) return;
            if (BState.LastCheckTotalHours == 0) BState.LastCheckTotalHours = api.World.Calendar.TotalHours;
            Blockentity.RegisterGameTickListener(OnTick, 2000);
        }

        private ItemStack Resolve(JsonObject stack)
        {
            JsonItemStack jstack = stack?.Exists == true ? stack.AsObject<JsonItemStack>(null, Block.Code.Domain) : null;
            return jstack != null && jstack.Resolve(Api.World, "fruiting bush " + Block.Code) ? jstack.ResolvedItemstack : null;
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            BState.Growthstate = EnumFruitingBushGrowthState.Young;
            BState.TransitionHoursLeft = GetHoursForNextStage();
        }

        /// <summary>How many game hours the current stage lasts.</summary>
        public virtual double GetHoursForNextStage() => growthHours;

        private void OnTick(float dt)
        {
            double now = Api.World.Calendar.TotalHours;
            BState.TransitionHoursLeft -= now - BState.LastCheckTotalHours;
            BState.LastCheckTotalHours = now;
            if (BState.TransitionHoursLeft > 0) return;
            BState.Growthstate = NextState();
            BState.TransitionHoursLeft = GetHoursForNextStage();
            Blockentity.MarkDirty(true);
        }

        private EnumFruitingBushGrowthState NextState()
        {
            var next = BState.Growthstate switch
            {
                EnumFruitingBushGrowthState.Young => EnumFruitingBushGrowthState.Vegetative,
                EnumFruitingBushGrowthState.Vegetative => EnumFruitingBushGrowthState.Flowering,
                EnumFruitingBushGrowthState.Flowering => EnumFruitingBushGrowthState.Fruiting,
                EnumFruitingBushGrowthState.Fruiting => EnumFruitingBushGrowthState.Ripe,
                _ => EnumFruitingBushGrowthState.Vegetative
            };
            bool dry = Api.World.BlockAccessor.GetBlockEntity<BlockEntitySoilNutrition>(Pos.DownCopy())?.Moisture < 0.2f;
            return dry && (next == EnumFruitingBushGrowthState.Flowering || next == EnumFruitingBushGrowthState.Fruiting) ? EnumFruitingBushGrowthState.DrySuppressed : next;
        }

        /// <summary>How well the soil below feeds the bush (no soil entity: healthy).</summary>
        public EnumFruitingBushHealthState GetHealthState()
        {
            var soil = Api.World.BlockAccessor.GetBlockEntity<BlockEntitySoilNutrition>(Pos.DownCopy());
            if (soil == null) return EnumFruitingBushHealthState.Healthy;
            float worst = Math.Min(soil.Nutrients.Min() / 100f, soil.Moisture);
            return worst >= 0.6f ? EnumFruitingBushHealthState.Thriving : worst >= 0.3f ? EnumFruitingBushHealthState.Healthy
                : worst >= 0.1f ? EnumFruitingBushHealthState.Struggling : EnumFruitingBushHealthState.Dying;
        }

        private bool CuttingDue => (Api.World.Calendar.TotalDays - BState.LastCuttingTakenTotalDays) / Api.World.Calendar.DaysPerYear >= yearsBetweenCuttings;

        public bool IsHarvestable(ItemSlot slot, Entity forEntity)
            => BState.Growthstate == EnumFruitingBushGrowthState.Ripe || (slot?.Itemstack?.Collectible.Tool == EnumTool.Knife && CuttingDue);

        public float GetHarvestDuration(ItemSlot slot, Entity forEntity) => harvestDuration;

        /// <summary>Gives the ripe fruit (the bush grows on), or else takes a cutting.</summary>
        public void SetHarvested(IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            ItemStack drop;
            if (BState.Growthstate == EnumFruitingBushGrowthState.Ripe)
            {
                drop = fruitStack?.Clone();
                if (drop != null) drop.StackSize = Math.Max(1, (int)Math.Round(drop.StackSize * dropQuantityMultiplier));
                BState.Growthstate = EnumFruitingBushGrowthState.Vegetative;
                BState.TransitionHoursLeft = GetHoursForNextStage();
            }
            else
            {
                drop = cuttingStack?.Clone();
                BState.LastCuttingTakenTotalDays = Api.World.Calendar.TotalDays;
            }
            if (drop != null && byPlayer?.InventoryManager.TryGiveItemstack(drop) != true) Api.World.SpawnItemEntity(drop, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            Blockentity.MarkDirty(true);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine(Lang.Get("bushstate-" + BState.Growthstate.ToString().ToLowerInvariant()));
            dsc.AppendLine(Lang.Get("healthstate-label", Lang.Get("healthstate-" + GetHealthState().ToString().ToLowerInvariant())));
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("growthState", (int)BState.Growthstate);
            tree.SetDouble("transitionHoursLeft", BState.TransitionHoursLeft);
            tree.SetDouble("lastCheckTotalHours", BState.LastCheckTotalHours);
            tree.SetDouble("lastCuttingTakenTotalDays", BState.LastCuttingTakenTotalDays);
            tree.SetString("traits", string.Join(",", BState.Traits));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            BState.Growthstate = (EnumFruitingBushGrowthState)tree.GetInt("growthState");
            BState.TransitionHoursLeft = tree.GetDouble("transitionHoursLeft");
            BState.LastCheckTotalHours = tree.GetDouble("lastCheckTotalHours");
            BState.LastCuttingTakenTotalDays = tree.GetDouble("lastCuttingTakenTotalDays", -99999);
            string traits = tree.GetString("traits", "");
            BState.Traits = traits.Length == 0 ? System.Array.Empty<string>() : traits.Split(',');
        }
    }

    /// <summary>A bush block: holding it with the right tool (or by hand, when ripe) for a while harvests its bush behavior.</summary>
    public class BlockFruitingBush : Block
    {
        private static IHarvestable Harvestable(IWorldAccessor world, BlockPos pos) => world.BlockAccessor.GetBlockEntity(pos)?.Behaviors.OfType<IHarvestable>().FirstOrDefault();

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => Harvestable(world, blockSel.Position)?.IsHarvestable(byPlayer.InventoryManager.ActiveHotbarSlot, byPlayer.Entity) == true || base.OnBlockInteractStart(world, byPlayer, blockSel);

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => Harvestable(world, blockSel.Position) is IHarvestable harvestable && secondsUsed < harvestable.GetHarvestDuration(byPlayer.InventoryManager.ActiveHotbarSlot, byPlayer.Entity);

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (world.Side == EnumAppSide.Server && Harvestable(world, blockSel.Position) is IHarvestable harvestable
                && harvestable.IsHarvestable(slot, byPlayer.Entity) && secondsUsed >= harvestable.GetHarvestDuration(slot, byPlayer.Entity))
            {
                harvestable.SetHarvested(byPlayer);
            }
        }
    }

    /// <summary>The nutrients (N, P, K in percent) and moisture (0-1) of a soil block; a new soil takes them from its block's attributes.</summary>
    public class BlockEntitySoilNutrition : BlockEntity
    {
        public float[] Nutrients;
        public float Moisture;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            float fertility = Block.Attributes?["fertility"].AsFloat(50) ?? 50;
            Nutrients ??= new[] { fertility, fertility, fertility };
            if (Moisture == 0) Moisture = Block.Attributes?["moisture"].AsFloat(0.5f) ?? 0.5f;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            for (int i = 0; i < 3; i++) tree.SetFloat("nutrient" + i, Nutrients?[i] ?? 0);
            tree.SetFloat("moisture", Moisture);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            Nutrients = Enumerable.Range(0, 3).Select(i => tree.GetFloat("nutrient" + i)).ToArray();
            Moisture = tree.GetFloat("moisture");
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine(Lang.Get("soil-nutrition", (int)Nutrients[0], (int)Nutrients[1], (int)Nutrients[2]));
            dsc.AppendLine(Lang.Get("soil-moisture", (int)(Moisture * 100)));
        }
    }

    /// <summary>A block entity of no kind of its own, for the behaviors its block names.</summary>
    public class BlockEntityGeneric : BlockEntity { }
}
