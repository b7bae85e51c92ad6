/*
 * Holds the data for apparatus recipes. A gas amount finds its definition in the gas registry by
 * code. A recipe hands out its liquid and solid inputs as one sequence. A match pairs a recipe
 * with an array of slot bindings. The heat-source state is immutable and fixed at construction.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace IndustrialStory;

public class GasStack
{
    public string Code = "";
    public int Quantity = 1;

    /// <summary>
    /// Looks the code up again on every read, so the result follows the current registry and is
    /// null when the code is not registered.
    /// </summary>
    public GasDefinition? ResolvedGas => GasSystem.Registry.TryGet(Code, out GasDefinition? gas) ? gas : null;
}

public class ApparatusRecipe
{
    // Liquid inputs followed by solid inputs
    public IEnumerable<JsonItemStack> AllInputs()
    {
        // The arrays start empty, but they are public fields and can be set to null, so each one
        // is checked before it is enumerated.
        if (liquidInputs != null)
        {
            foreach (var input in liquidInputs) yield return input;
        }
        if (solidInputs != null)
        {
            foreach (var input in solidInputs) yield return input;
        }
    }

    /// <summary>
    /// Counts the same elements that AllInputs yields, with a null array counting as zero; for
    /// example, two liquid inputs and a null solid array give 2.
    /// </summary>
    public int InputCount => (liquidInputs?.Length ?? 0) + (solidInputs?.Length ?? 0);

    public bool Enabled = true;
    public string code = "";
    public string device = "";
    public float requiredTemperature;

    public string initiationType = "instantaneous";
    /// <summary>
    /// The default applies whenever the recipe sets no value of its own.
    /// </summary>
    public int ticksPerItem = 1000;
    public GasStack gasInput;
    public GasStack gasOutput;
    public JsonItemStack endInput;
    public JsonItemStack product;
    public JsonItemStack solidByproduct;
    public JsonItemStack liquidByproduct;
    public JsonItemStack[] liquidInputs = System.Array.Empty<JsonItemStack>();
    public JsonItemStack[] solidInputs = System.Array.Empty<JsonItemStack>();
}

public class ApparatusMatch
{
    public ApparatusRecipe Recipe { get; }

    /// <summary>
    /// Stored by reference exactly as passed to the constructor, so later changes to the caller's
    /// array show through here.
    /// </summary>
    public int[] SlotBindings { get; }

    public ApparatusMatch(ApparatusRecipe recipe, int[] slotBindings)
    {
        Recipe = recipe;
        SlotBindings = slotBindings;
    }
}

/// <summary>
/// Lit state plus temperature of a vessel reaction's heat source.
/// </summary>
public readonly struct VesselInitiationState
{
    public bool Ignited { get; }
    public float Temperature { get; }

    public VesselInitiationState(bool ignited, float temperature)
    {
        Ignited = ignited;
        Temperature = temperature;
    }
}
