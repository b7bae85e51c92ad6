using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace IndustrialStory
{
    /// A small smelter: takes fuel, and once lit burns it item by item, heating toward the
    /// fuel's burn temperature whatever sits on it (a distillation smelter above). It goes out
    /// when its fuel ends or when the distillation smelter has used up its ore.
    public class BlockEntitySmallSmelter : BlockEntity
    {
        // Seconds (game time over the speed of time, as the retort firebox counts them) that one fuel item burns per second of its burn duration.
        private const float BurnDurationModifier = 2.5f;

        private readonly InventoryGeneric inventory;
        public float furnaceTemperature = 20;
        private float fuelBurnTime;
        private int maxFuelTemperature;
        /// <summary>
        /// Game-calendar hours at the last tick. It is saved with the block, so time that passes
        /// while the chunk is unloaded is burned off on the first tick after reload.
        /// </summary>
        private double lastTickTotalHours;

        public ItemSlot FuelSlot => inventory[0];
        public bool IsBurning => fuelBurnTime > 0;
        private BlockEntityDistillationSmelter? DistillationSmelterAbove =>
            Api.World.BlockAccessor.GetBlockEntity(Pos.UpCopy()) as BlockEntityDistillationSmelter;

        public BlockEntitySmallSmelter()
        {
            inventory = new InventoryGeneric(1, "smallsmelter-0", null);
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory.LateInitialize($"smallsmelter-{Pos.X}/{Pos.Y}/{Pos.Z}", api);
            // Only a fresh block takes the current time. A value restored from saved attributes is
            // kept so that the gap is still counted.
            if (lastTickTotalHours == 0) lastTickTotalHours = api.World.Calendar.TotalHours;
            if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnServerTick, 500);
        }

        /// <summary>Puts fuel from the player's hand in, five at a time with ctrl held.</summary>
        public bool OnPlayerRightClick(IPlayer byPlayer)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            // Only items with a positive burn temperature and a positive burn duration are
            // accepted as fuel.
            if (slot.Itemstack?.Collectible.CombustibleProps is not { BurnTemperature: > 0, BurnDuration: > 0 }) return false;
            // TryPutInto returns how many items moved. Zero means the slot is full or holds a
            // different item.
            if (slot.TryPutInto(Api.World, FuelSlot, byPlayer.Entity.Controls.CtrlKey ? 5 : 1) <= 0) return false;
            MarkDirty();
            return true;
        }

        /// <summary>Unlit with fuel, and with enough fuel for the ore of a distillation smelter above (and room for its fluid).</summary>
        public bool CanIgnite()
        {
            if (IsBurning || FuelSlot.Empty) return false;
            // With no distillation smelter above, any fuel is enough. Otherwise the whole stack in
            // the slot is offered to its check.
            return DistillationSmelterAbove is not { } distillation || distillation.CanBeginDistilling(FuelSlot.StackSize);
        }

        public bool TryIgnite()
        {
            if (!CanIgnite()) return false;
            BurnNextFuel();
            // Restarts the clock so that the first tick after lighting counts only the time since
            // ignition.
            lastTickTotalHours = Api.World.Calendar.TotalHours;
            MarkDirty(true);
            return true;
        }

        public void ExtinguishFire()
        {
            fuelBurnTime = 0;
            maxFuelTemperature = 0;
            MarkDirty(true);
        }

        private void BurnNextFuel()
        {
            var props = FuelSlot.Itemstack.Collectible.CombustibleProps;
            maxFuelTemperature = props.BurnTemperature;
            // Adds to whatever is left, including a negative remainder. Time overshot by the
            // previous item is paid from this one.
            fuelBurnTime += props.BurnDuration * BurnDurationModifier;
            FuelSlot.TakeOut(1);
            FuelSlot.MarkDirty();
        }

        private void OnServerTick(float dt)
        {
            double totalHours = Api.World.Calendar.TotalHours;
            float seconds = (float)((totalHours - lastTickTotalHours) * 3600 / Api.World.Calendar.SpeedOfTime);
            lastTickTotalHours = totalHours;
            // Also covers a calendar that has not advanced, or a speed of time that yields no
            // positive seconds.
            if (seconds <= 0) return;

            if (IsBurning)
            {
                // A long gap, such as after a reload, can use up several fuel items in one tick.
                // The loop keeps burning until the time is covered or the slot is empty.
                fuelBurnTime -= seconds;
                while (fuelBurnTime <= 0 && !FuelSlot.Empty) BurnNextFuel();
                // Out of fuel: clears the burn temperature and forces a full resync.
                if (!IsBurning) ExtinguishFire();
            }

            // Eases toward the fire's temperature (or back to 20 °C), faster the further away it is.
            float target = IsBurning ? maxFuelTemperature : 20;
            // For example, 0.5 s at 20 °C toward 1000 °C gives a step of 0.5 × (1 + 980/28) = 18,
            // so the temperature becomes 38 °C.
            float step = seconds * (1 + Math.Abs(target - furnaceTemperature) / 28);
            float temperature = furnaceTemperature < target ? Math.Min(target, furnaceTemperature + step) : Math.Max(target, furnaceTemperature - step);
            // Syncs only when the whole-degree value changes or while burning, which keeps idle
            // cooling from marking the block dirty every tick.
            if ((int)temperature != (int)furnaceTemperature || IsBurning) MarkDirty();
            furnaceTemperature = temperature;
        }

        public override void OnBlockBroken(IPlayer? byPlayer = null)
        {
            base.OnBlockBroken(byPlayer);
            inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            inventory.ToTreeAttributes(tree);
            tree.SetFloat("furnaceTemperature", furnaceTemperature);
            tree.SetFloat("fuelBurnTime", fuelBurnTime);
            tree.SetInt("maxFuelTemperature", maxFuelTemperature);
            tree.SetDouble("lastTickTotalHours", lastTickTotalHours);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            inventory.FromTreeAttributes(tree);
            furnaceTemperature = tree.GetFloat("furnaceTemperature", 20);
            fuelBurnTime = tree.GetFloat("fuelBurnTime");
            maxFuelTemperature = tree.GetInt("maxFuelTemperature");
            lastTickTotalHours = tree.GetDouble("lastTickTotalHours");
            if (Api?.Side == EnumAppSide.Client) DistillationSmelterAbove?.updateSoundState();
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            dsc.AppendLine(Lang.Get("Temperature: {0}\u00B0C", (int)furnaceTemperature));
            if (IsBurning) dsc.AppendLine(Lang.Get("Burning"));
            if (!FuelSlot.Empty) dsc.AppendLine(Lang.Get("Fuel: {0}x {1}", FuelSlot.StackSize, FuelSlot.Itemstack.GetName()));
            // The required-fuel hint shows only while unlit and with ore present above.
            if (!IsBurning && DistillationSmelterAbove is { } distillation && distillation.OreSlot.StackSize > 0)
            {
                dsc.AppendLine(Lang.Get("Fuel needed for the ore above: {0}", distillation.RequiredFuel));
            }
        }
    }
}
