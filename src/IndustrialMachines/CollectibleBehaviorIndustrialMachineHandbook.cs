/*
 * Adds industrial machine recipe sections to a handbook page for an item stack. A stack that
 * matches a machine's controller pattern shows every recipe of that machine. Any other stack shows
 * the recipes that produce it and the recipes that consume it. Each recipe is rendered as text:
 * inputs -> outputs, then any partial consumption and condition lines, then the seconds per batch.
 */
using Cairo;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;
#nullable enable
namespace IndustrialStory.IndustrialMachines;

public static class CollectibleBehaviorIndustrialMachineHandbook
{
    public static void Compose(List<RichTextComponentBase> components, ItemSlot? inSlot,
        ICoreClientAPI capi, ItemStack?[] allStacks, ActionConsumable<string> openDetailPageFor)
    {
        ItemStack? stack = inSlot?.Itemstack;
        string? stackCode = stack?.Collectible?.Code?.ToString();
        if (stackCode is null)
        {
            // Without a stack or collectible code, nothing is added.
            return;
        }
        // If several controller patterns match, the first definition in the dictionary's
        // enumeration order wins.
        IndustrialMachineDefinition? controller = IndustrialMachineRecipeRegistry.Definitions.Values
            .FirstOrDefault(definition => MatchesController(definition.controller, stackCode));

        if (controller is not null)
        {
            AddSection(components, capi, IndustrialMachineRecipeRegistry.ForMachine(controller.code), Lang.Get("industrialstory:handbook-recipes-industrial-machine"));
            // A controller page shows only the machine's recipes, not the produce and consume
            // sections.
            return;
        }
        AddSection(components, capi, IndustrialMachineRecipeRegistry.Producing(stack), Lang.Get("industrialstory:handbook-createdby-industrial-machine"));
        AddSection(components, capi, IndustrialMachineRecipeRegistry.Consuming(stack), Lang.Get("industrialstory:handbook-usedin-industrial-machine"));
    }

    private static void AddSection(List<RichTextComponentBase> components, ICoreClientAPI capi, IReadOnlyList<IndustrialMachineRecipe> recipes, string heading)
    {
        if (recipes.Count == 0)
        {
            // An empty list adds no heading at all.
            return;
        }
        components.Add(new ClearFloatTextComponent(capi, 14));
        components.Add(new RichTextComponent(capi, heading + "\n", CairoFont.WhiteSmallText().WithWeight(FontWeight.Bold)));
        components.Add(new ClearFloatTextComponent(capi, 2));
        foreach (IndustrialMachineRecipe recipe in recipes)
        {
            string inputs = string.Join(" + ", recipe.inputs.Select(Display));
            string outputs = string.Join(" + ", recipe.outputs.Select(Display));
            string partials = string.Join("; ", recipe.partialConsumptions.Select(rule =>
                $"{Display(rule.input)} held for {rule.batches} batches, then {string.Join(" + ", rule.completionOutputs.Select(Display))}"));
            string conditions = string.Join("; ", recipe.conditions.Select(condition =>
                condition.type == "minimumTemperature" ? $"minimum {condition.celsius:0.#} C" : condition.type));
            string detail = inputs + " -> " + outputs;
            if (!string.IsNullOrEmpty(partials))
            {
                detail += "\n" + partials;
            }
            if (!string.IsNullOrEmpty(conditions))
            {
                detail += "\n" + conditions;
            }
            // Appends a line such as "30 s per batch", plus a trailing newline before the spacer.
            detail += $"\n{recipe.durationSeconds:0.##} s per batch\n";
            components.Add(new RichTextComponent(capi, detail, CairoFont.WhiteSmallText()));
            components.Add(new ClearFloatTextComponent(capi, 8));
        }
    }

    private static string Display(IndustrialRecipeIngredient ingredient)
    {
        string name = ingredient.ResolvedStack?.GetName() ?? ingredient.code;
        // Solids read as "3 x name", fluids as "12.5 L name". The name falls back to the raw code
        // when no stack was resolved.
        return ingredient.kind == IndustrialBufferKind.Solid
            ? ingredient.quantity + " x " + name
            : ingredient.litres.ToString("0.###") + " L " + name;
    }

    /// <summary>
    /// A trailing '*' makes the pattern an ordinal prefix match, so "mod:press-*" matches
    /// "mod:press-north". Any other pattern needs an exact match.
    /// </summary>
    private static bool MatchesController(string pattern, string code)
        => pattern.EndsWith('*')
        ? code.StartsWith(pattern[..^1], StringComparison.Ordinal)
        : code == pattern;
}
