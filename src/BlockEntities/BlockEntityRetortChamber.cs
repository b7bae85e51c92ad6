/*
 * Runs a retort whose input, product, gas buffer and recipe progress are held in a shared machine
 * runtime. The machine counts as operational only while it is formed as a multiblock and the
 * firebox block entity directly beneath it is burning. The multiblock callbacks toggle IsFormed,
 * which gates the firebox lookup, the operating check and the block info. The firebox temperature
 * reaches recipes through the "minimumTemperature" condition. When a save lacks the
 * "industrialMachine" subtree, loading converts its flat keys into the gas buffer and recipe
 * progress.
 */
using System.Text;
using IndustrialStory;
using IndustrialStory.IndustrialMachines;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

/// <summary>
/// The retort machine. It processes solids into products and gas through data-driven
/// recipes, heated by a retort firebox directly beneath it.
/// </summary>
public class BlockEntityRetortChamber : BlockEntityIndustrialMachine, IMultiblockCore
{
    public BlockEntityRetortChamber() : base("industrialstory:retort-chamber")
    {
    }

    public ItemSlot InputSlot => MachineRuntime.SolidSlot("solid-in");
    public ItemSlot ProductSlot => MachineRuntime.SolidSlot("solid-out");
    public bool IsFormed { get; private set; }
    /// <summary>
    /// The firebox is always the block one below; the position is null until the multiblock is
    /// formed.
    /// </summary>
    public BlockPos? FireboxPos => IsFormed ? Pos.DownCopy() : null;
    public bool IsRunning => IsMachineRunning;
    public double BatchProgress => MachineRuntime.Progress;
    public string GasBufferCode => MachineRuntime.MediumBuffer("gas-out")?.MediumCode;
    public double GasBufferLitres => MachineRuntime.MediumBuffer("gas-out")?.Litres ?? 0;
    public double GasBufferTemperatureCelsius => MachineRuntime.MediumBuffer("gas-out")?.TemperatureCelsius ?? 20;
    public double GasBufferCapacityLitres =>
        MachineRuntime.Definition.buffers.Find(buffer => buffer.id == "gas-out").capacityLitres;
    public double GasOutputPressure =>
        MachineRuntime.Definition.ports.Find(port => port.id == "gas-exhaust")?.outputPressure ?? 1;
    public double GasTransferLitresPerSecond =>
        MachineRuntime.Definition.ports.Find(port => port.id == "gas-exhaust")?.litresPerSecond ?? 10;

    /// <summary>
    /// A missing or non-firebox block entity below counts as not burning, so the machine stops.
    /// </summary>
    public override bool IsMachineOperational => IsFormed && (ResolveFirebox()?.IsBurning ?? false);

    public void OnMultiblockFormed()
    {
        IsFormed = true;
        // Passing true makes clients re-render the block as well as receive the new state.
        MarkDirty(true);
    }

    public void OnMultiblockDismantled()
    {
        IsFormed = false;
        MarkDirty(true);
    }

    public BlockEntityRetortFirebox ResolveFirebox()
    {
        return IsFormed
            ? Api?.World.BlockAccessor.GetBlockEntity(Pos.DownCopy()) as BlockEntityRetortFirebox
            : null;
    }

    /// <summary>
    /// Only "minimumTemperature" is answered, and only while the firebox burns; any other type or
    /// an unlit firebox yields false with value 0.
    /// </summary>
    public override bool TryGetCondition(string type, out double value)
    {
        var firebox = ResolveFirebox();
        if (type == "minimumTemperature" && firebox?.IsBurning == true)
        {
            value = firebox.FurnaceTemperature;
            return true;
        }

        value = 0;
        return false;
    }

    public void RunRetortStep(float elapsedSeconds) => RunIndustrialMachineStep(elapsedSeconds);

    /// <summary>
    /// Reports success only if pumping lowered the buffer by more than 0.0001 litres, so
    /// floating-point noise does not count as draining.
    /// </summary>
    public bool DrainGasBuffer(float elapsedSeconds)
    {
        var before = GasBufferLitres;
        PumpOutputs(elapsedSeconds);
        return GasBufferLitres + 0.0001 < before;
    }

    public void DropInventoryContents()
    {
        // Drops happen on the server only; the client, or a block entity without Api, returns
        // without touching anything.
        if (Api?.Side != EnumAppSide.Server)
        {
            return;
        }

        // Called before DropAll so whatever it puts back into the inventory is dropped with the
        // rest.
        MachineRuntime.CancelAndReturnHeld(this);
        Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        // Empties the gas buffer while keeping its current temperature.
        MachineRuntime.MediumBuffer("gas-out")?.Set(null, 0, GasBufferTemperatureCelsius);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool("isFormed", IsFormed);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        // Must be checked before base loading; saves without this subtree use the older flat keys.
        var migratingLegacyState = tree.GetTreeAttribute("industrialMachine") is null;
        base.FromTreeAttributes(tree, worldForResolving);
        IsFormed = tree.GetBool("isFormed");

        if (!migratingLegacyState)
        {
            return;
        }

        // Older saves used flat keys. Convert them into the data-driven
        // medium buffer and recipe-progress model without losing a batch in progress.
        var gasCode = tree.GetString("gasBufferCode");
        // Keeps the legacy amount within capacity, e.g. 1200 L saved against a 1000 L buffer
        // becomes 1000, and a negative value becomes 0.
        var gasLitres = System.Math.Clamp(
            tree.GetDouble("gasBufferLitres"), 0, GasBufferCapacityLitres);
        MachineRuntime.MediumBuffer("gas-out")?.Set(
            gasCode, gasLitres, tree.GetDouble("gasBufferTemperatureCelsius", 20));

        var recipeCode = tree.GetString("recipeCode");
        if (!string.IsNullOrEmpty(recipeCode))
        {
            // Codes without a domain get "industrialstory:", e.g. "x" becomes "industrialstory:x".
            var qualifiedRecipeCode = recipeCode.Contains(':')
                ? recipeCode
                : "industrialstory:" + recipeCode;
            if (IndustrialMachineRecipeRegistry.TryGetRecipe(
                qualifiedRecipeCode, out var recipe))
            {
                MachineRuntime.State.ActiveRecipeCode = qualifiedRecipeCode;
                // Saved progress is clamped to 0 through the recipe duration; if the recipe is not
                // registered, no progress is restored.
                MachineRuntime.State.ElapsedSeconds = System.Math.Min(
                    recipe.durationSeconds, System.Math.Max(0,
                        tree.GetInt("batchProgress")));
            }
        }
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder description)
    {
        base.GetBlockInfo(forPlayer, description);
        if (!IsFormed)
        {
            description.AppendLine(Lang.Get("industrialstory:retort-info-noform"));
            return;
        }

        description.AppendLine(IsMachineRunning
            ? Lang.Get("industrialstory:retort-info-running", (int)(100 * MachineRuntime.Progress))
            : Lang.Get("industrialstory:retort-info-idle"));
        // The gas line appears only when the buffer holds a medium and more than 0.0001 litres.
        if (GasBufferCode is not null && GasBufferLitres > 0.0001)
        {
            description.AppendLine(Lang.Get(
                "industrialstory:retort-info-gas",
                GasBufferLitres, GasBufferCapacityLitres, GasBufferCode));
        }
    }
}
