/*
 * Runs a dry scrubber machine keyed "industrialstory:dry-scrubber" with a reagent slot and a
 * spent-solid slot. Treatments are counted through the partial-consumption state of the
 * "iron-oxide-charge" rule. Saves lacking an "industrialMachine" tree are converted: the old
 * treatment count becomes that rule's completed batches, with one iron oxide powder taken from the
 * reagent slot as the held stack.
 */
using ExpandedLib.Blocks.Networks;

using IndustrialStory.IndustrialMachines;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;

namespace IndustrialStory.PipeNetwork.BlockEntities;

public class BlockEntityDryScrubber : BlockEntityIndustrialMachine
{
    public const int CounterThreshold = 100;
    public BlockEntityDryScrubber() : base("industrialstory:dry-scrubber") { }
    public ItemSlot ReagentSlot => MachineRuntime.SolidSlot("reagent");
    public ItemSlot ProductSlot => MachineRuntime.SolidSlot("spent-solid");
    public bool IsRunning => IsMachineRunning;
    /// <summary>
    /// Reads 0 until the rule has partial state. CounterProgress is this count as a fraction of
    /// 100, so 25 treatments gives 0.25.
    /// </summary>
    public int TreatmentCount => MachineRuntime.State.PartialConsumptions.TryGetValue("iron-oxide-charge", out var state) ? state.CompletedBatches : 0;
    public double CounterProgress => TreatmentCount / (double)CounterThreshold;
    public void RunDryScrubberStep(float elapsedSeconds) => RunIndustrialMachineStep(elapsedSeconds);

    public void DropInventoryContents()
    {
        if (Api?.Side != EnumAppSide.Server) return;
        MachineRuntime.CancelAndReturnHeld(this);
        Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
    }
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        var legacyImport = tree.GetTreeAttribute("industrialMachine") is null;
        base.FromTreeAttributes(tree, worldForResolving);
        if (!legacyImport) return;
        // The count is clamped to 0..99 so an imported count stays below the threshold. Zero means
        // there is nothing to import.
        var legacyTreatment = Math.Clamp(tree.GetInt("treatmentCount"), 0, CounterThreshold - 1);
        if (legacyTreatment <= 0) return;
        ItemStack? heldReagent = null;
        if (!ReagentSlot.Empty && ReagentSlot.Itemstack.Collectible.Code.ToString() == "game:powder-iron-oxide")
        {
            heldReagent = ReagentSlot.TakeOut(1); ReagentSlot.MarkDirty();
        }
        MachineRuntime.State.PartialConsumptions["iron-oxide-charge"] = new() { RuleId = "iron-oxide-charge", HeldStack = heldReagent, CompletedBatches = legacyTreatment };
    }
}
