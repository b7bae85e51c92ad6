using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// <summary>
    /// Henna bush behavior. Only the fruiting and dry-suppressed states advance, and traits are always cleared.
    /// </summary>
    public class BEBehaviorHennaBush : BEBehaviorLeafyFruitingBush
    {
        public BEBehaviorHennaBush(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            // Runs after the base setup so any growth state it chose outside the allowlist is
            // forced back to vegetative.
            NormalizeNonFruitingState();
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            NormalizeNonFruitingState();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Saved state is normalized on every load, so a bush stored in any other stage comes
            // back vegetative with its traits dropped.
            NormalizeNonFruitingState();
        }

        /// <summary>
        /// Only the fruiting and dry-suppressed stages run the base growth tick. Every
        /// other stage reports MaxValue so the base stage-advance branch can never fire there.
        /// </summary>
        public override double GetHoursForNextStage()
        {
            EnumFruitingBushGrowthState state = BState.Growthstate;
            if (state == EnumFruitingBushGrowthState.Fruiting || state == EnumFruitingBushGrowthState.DrySuppressed)
            {
                return base.GetHoursForNextStage();
            }
            return double.MaxValue;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            EnumFruitingBushHealthState healthState = GetHealthState();
            dsc.AppendLine(Lang.Get("healthstate-label", Lang.Get("healthstate-" + healthState.ToString().ToLowerInvariant())));

            Api.World.BlockAccessor.GetBlockEntity<BlockEntitySoilNutrition>(Pos.DownCopy())?.GetBlockInfo(forPlayer, dsc);

            // Fractional years since the last cutting; e.g. 60 days elapsed with 120 days per year
            // gives 0.5.
            double yearsSinceLastCutting = (Api.World.Calendar.TotalDays - BState.LastCuttingTakenTotalDays) / Api.World.Calendar.DaysPerYear;
            if (yearsSinceLastCutting < yearsBetweenCuttings)
            {
                // Remaining years times 12, rounded up so a partial month counts as a full one;
                // e.g. 0.3 years left shows 4 months.
                dsc.AppendLine(Lang.Get("cutting-canbetaken-in-months", Math.Ceiling((yearsBetweenCuttings - yearsSinceLastCutting) * 12)));
            }
        }

        /// <summary>
        /// Allowlist the fruiting and dry-suppressed states. Every other state normalizes to plain
        /// vegetative with no pending transition, and all traits are removed.
        /// </summary>
        private void NormalizeNonFruitingState()
        {
            switch (BState.Growthstate)
            {
                case EnumFruitingBushGrowthState.Fruiting:
                case EnumFruitingBushGrowthState.DrySuppressed:
                    break;
                default:
                    BState.Growthstate = EnumFruitingBushGrowthState.Vegetative;
                    // MaxValue means the pending transition never runs out, matching
                    // GetHoursForNextStage for these states.
                    BState.TransitionHoursLeft = double.MaxValue;
                    break;
            }
            // Traits are cleared in every state, including fruiting and dry-suppressed.
            BState.Traits = System.Array.Empty<string>();
        }
    }
}
