/*
 * Defines blast furnace recipes read from JSON: raw-ore inputs measured in units, one fuel and one
 * or more fluxes, each a list of wildcard item codes, plus an output metal.
 * BlastFurnaceRecipe.Resolve validates the recipe and resolves every selector against the world's
 * items. It passes one shared set of claimed item codes through ore, fuel and flux resolution, so
 * no concrete item can feed two ingredients. Once a recipe is resolved, TryAllocate splits a
 * snapshot of available item counts among ore, fuel and fluxes, and fills a
 * BlastFurnaceChargeAllocation with item code to count maps.
 */
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// Wildcard selector for one integer quantity of raw ore. ResolvedItems owns
/// matching item variants; Matches accepts stored unwildcarded item codes.
/// </summary>
public sealed class BlastFurnaceOreIngredient
{
    /// <summary>
    /// Wildcard item codes; a blank entry makes Resolve fail rather than being skipped.
    /// </summary>
    public string[] Codes { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Total ore units this ingredient adds to the charge; Resolve requires a positive multiple of
    /// UnitsPerItem.
    /// </summary>
    public int Units { get; set; }
    public int UnitsPerItem { get; set; } = 5;
    /// <summary>
    /// Items needed to supply Units, e.g. Units 20 with UnitsPerItem 5 gives 4. Resolve rejects
    /// uneven pairs such as 12 and 5, so on a resolved ingredient this division drops no remainder.
    /// </summary>
    public int RequiredItems => UnitsPerItem <= 0 ? 0 : Units / UnitsPerItem;

    /// <summary>
    /// Parsed form of Codes, set by Resolve; until then it is empty and Matches accepts nothing.
    /// </summary>
    AssetLocation[] matchers = Array.Empty<AssetLocation>();
    public Item[] ResolvedItems { get; private set; } = Array.Empty<Item>();

    internal bool Resolve(IWorldAccessor world, string recipeCode, HashSet<string> occupiedCodes)
    {
        if (Codes == null || Codes.Length == 0 || Units <= 0 || UnitsPerItem <= 0
            || Units % UnitsPerItem != 0)
        {
            world.Logger.Warning($"[BlastFurnace] Recipe '{recipeCode}' has an invalid ore ingredient");
            return false;
        }

        // Blank codes are dropped here, so the length check below detects them.
        matchers = Codes.Where(code => !string.IsNullOrWhiteSpace(code))
                        .Select(code => new AssetLocation(code))
                        .ToArray();
        if (matchers.Length != Codes.Length)
        {
            world.Logger.Warning($"[BlastFurnace] Recipe '{recipeCode}' has an empty ore code");
            return false;
        }
        ResolvedItems = ResolveItems(world, matchers);
        if (ResolvedItems.Length == 0)
        {
            world.Logger.Warning($"[BlastFurnace] Recipe '{recipeCode}' ore ingredient resolves no items");
            return false;
        }
        // occupiedCodes is shared by every ingredient of the recipe; a code already claimed by an
        // earlier ore, fuel or flux selector makes this one fail.
        foreach (var item in ResolvedItems)
        {
            var code = item.Code.ToString();
            if (!occupiedCodes.Add(code))
            {
                world.Logger.Warning(
                    $"[BlastFurnace] Recipe '{recipeCode}' has overlapping ore ingredients at '{code}'");
                return false;
            }
        }
        return true;
    }

    public bool Matches(string code) => MatchesCode(matchers, code);

    internal static Item[] ResolveItems(IWorldAccessor world, AssetLocation[] matchers)
    {
        var matches = new List<Item>();
        foreach (var item in world.Items)
        {
            if (item?.Code == null) continue;
            foreach (var matcher in matchers)
            {
                if (WildcardUtil.Match(matcher, item.Code))
                {
                    matches.Add(item);
                    // The break adds an item once even when several matchers accept it, so one
                    // selector never collides with itself in occupiedCodes.
                    break;
                }
            }
        }
        // The ordinal sort gives a stable item order whatever order world.Items has.
        return matches.OrderBy(item => item.Code.ToString(), StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Turns a stored concrete code into an AssetLocation and tests it against each wildcard; null
    /// or empty codes never match.
    /// </summary>
    internal static bool MatchesCode(AssetLocation[] matchers, string? code)
    {
        if (string.IsNullOrEmpty(code)) return false;
        var concreteCode = new AssetLocation(code);
        foreach (var matcher in matchers)
        {
            if (WildcardUtil.Match(matcher, concreteCode)) return true;
        }
        return false;
    }
}

/// <summary>Wildcard item selector with an integer quantity.</summary>
public sealed class BlastFurnaceItemIngredient
{
    public string[] Codes { get; set; } = Array.Empty<string>();
    public int Quantity { get; set; } = 1;

    AssetLocation[] matchers = Array.Empty<AssetLocation>();
    public Item[] ResolvedItems { get; private set; } = Array.Empty<Item>();

    internal bool Resolve(IWorldAccessor world, string recipeCode, string role,
        HashSet<string> occupiedCodes)
    {
        // Unlike ore, fuel and flux have no unit divisor: Quantity is a plain item count and must
        // be positive.
        if (Codes == null || Codes.Length == 0 || Quantity <= 0)
        {
            world.Logger.Warning($"[BlastFurnace] Recipe '{recipeCode}' has an invalid {role} ingredient");
            return false;
        }

        matchers = Codes.Where(code => !string.IsNullOrWhiteSpace(code))
                        .Select(code => new AssetLocation(code))
                        .ToArray();
        if (matchers.Length != Codes.Length)
        {
            world.Logger.Warning($"[BlastFurnace] Recipe '{recipeCode}' has an empty {role} code");
            return false;
        }
        // Reuses the ore lookup, so the same ordering and one-entry-per-item rule apply.
        ResolvedItems = BlastFurnaceOreIngredient.ResolveItems(world, matchers);
        if (ResolvedItems.Length == 0)
        {
            world.Logger.Warning($"[BlastFurnace] Recipe '{recipeCode}' {role} resolves no items");
            return false;
        }
        foreach (var item in ResolvedItems)
        {
            var code = item.Code.ToString();
            if (!occupiedCodes.Add(code))
            {
                world.Logger.Warning(
                    $"[BlastFurnace] Recipe '{recipeCode}' reuses '{code}' as more than one ingredient");
                return false;
            }
        }
        return true;
    }

    public bool Matches(string code) => BlastFurnaceOreIngredient.MatchesCode(matchers, code);
}

/// <summary>
/// Result of TryAllocate: item code to item count for each role, keyed ordinally; taking the same
/// code twice within a role adds the counts.
/// </summary>
public sealed class BlastFurnaceChargeAllocation
{
    public Dictionary<string, int> OreItems { get; } =
        new(StringComparer.Ordinal);
    public Dictionary<string, int> FuelItems { get; } =
        new(StringComparer.Ordinal);
    public Dictionary<string, int> FluxItems { get; } =
        new(StringComparer.Ordinal);
}

/// <summary>
/// Blast furnace recipe. Codes, wildcards, and all quantities remain independent.
/// Ore, fuel, and flux selectors must not resolve to the same item code.
/// </summary>
public sealed class BlastFurnaceRecipe
{
    public string? Code { get; set; }
    public int Priority { get; set; }
    public bool Enabled { get; set; } = true;

    public float MeltingPoint { get; set; } = 1250f;

    public BlastFurnaceOreIngredient[] OreInputs { get; set; } =
        Array.Empty<BlastFurnaceOreIngredient>();
    public BlastFurnaceItemIngredient? Fuel { get; set; }
    public BlastFurnaceItemIngredient[] Fluxes { get; set; } =
        Array.Empty<BlastFurnaceItemIngredient>();

    /// <summary>Output metal code; it must have a metal bit item.</summary>
    public string? OutputMetal { get; set; }

    /// <summary>
    /// Sum of Units over the ore inputs that resolved, recomputed from zero on each Resolve call.
    /// </summary>
    public int TotalOreUnits { get; private set; }

    public bool Resolve(IWorldAccessor world)
    {
        if (string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(OutputMetal)
            || OreInputs == null || OreInputs.Length == 0)
        {
            world.Logger.Warning("[BlastFurnace] Recipe is missing its code, output metal, or ore inputs");
            return false;
        }
        if (Fuel == null || Fluxes == null || Fluxes.Length == 0)
        {
            world.Logger.Warning($"[BlastFurnace] Recipe '{Code}' must define fuel and at least one flux");
            return false;
        }

        // A failure sets valid to false, but resolution continues, so every ingredient is checked
        // and each problem is logged in one pass.
        bool valid = true;
        // One set across ore, fuel and fluxes enforces that no item code serves two selectors;
        // because of the order below, a clash is reported on the later selector.
        var occupiedCodes = new HashSet<string>(StringComparer.Ordinal);
        TotalOreUnits = 0;
        foreach (var ingredient in OreInputs)
        {
            // A null entry counts as a failure; only resolved ingredients add to TotalOreUnits.
            if (!(ingredient?.Resolve(world, Code!, occupiedCodes) ?? false)) valid = false;
            else TotalOreUnits += ingredient!.Units;
        }
        if (!Fuel.Resolve(world, Code!, "fuel", occupiedCodes))
        {
            valid = false;
        }
        for (int i = 0; i < Fluxes.Length; i++)
        {
            // The role text is 1-based, e.g. the first flux logs as 'flux 1'.
            if (!(Fluxes[i]?.Resolve(world, Code!, $"flux {i + 1}",
                    occupiedCodes) ?? false))
            {
                valid = false;
            }
        }
        // The total must lie in 1..MoltenUnitCapacity of the furnace block entity.
        if (TotalOreUnits is <= 0 or > BlockEntityBlastFurnace.MoltenUnitCapacity)
        {
            world.Logger.Warning($"[BlastFurnace] Recipe '{Code}' has invalid total ore units {TotalOreUnits}");
            valid = false;
        }
        // The output metal is accepted only when MetalResolve.BitItem returns non-null for it.
        if (MetalResolve.BitItem(world, OutputMetal!) == null)
        {
            world.Logger.Warning($"[BlastFurnace] Recipe '{Code}' output metal '{OutputMetal}' has no metal bit");
            valid = false;
        }
        return valid;
    }

    /// <summary>
    /// Returns UnitsPerItem of the first ore ingredient whose wildcards accept the code, or 0 when
    /// none does or the code is null or empty.
    /// </summary>
    internal int GetOreUnitsPerItem(string? code)
    {
        foreach (var ingredient in OreInputs)
        {
            if (ingredient.Matches(code!)) return ingredient.UnitsPerItem;
        }
        return 0;
    }

    /// <summary>
    /// Allocates multiple raw-ore selections into one charge without changing
    /// their identity. Ore, fuel, and flux all draw from one copy of the
    /// caller's capacity snapshot; fuel and each flux take a single item code.
    /// </summary>
    public bool TryAllocate(IReadOnlyDictionary<string, int> available,
        out BlastFurnaceChargeAllocation allocation)
    {
        // The allocation is created before any check, so on a false return it holds whatever was
        // taken before the failing ingredient.
        allocation = new BlastFurnaceChargeAllocation();
        // A copy of the caller's counts; only this copy is decremented, so available stays
        // unchanged.
        var remaining = new Dictionary<string, int>(available, StringComparer.Ordinal);
        // Order matters: ore takes first, then fuel, then each flux in turn, all from the same
        // remaining counts. Fuel! relies on Resolve having succeeded.
        foreach (var ingredient in OreInputs)
        {
            if (!Allocate(remaining, ingredient.RequiredItems, ingredient.Matches, allocation.OreItems))
            {
                return false;
            }
        }
        if (!AllocateOneCode(remaining, Fuel!.Quantity, Fuel.Matches, allocation.FuelItems)) return false;
        foreach (var flux in Fluxes)
        {
            if (!AllocateOneCode(remaining, flux.Quantity, flux.Matches, allocation.FluxItems)) return false;
        }
        return true;
    }

    /// <summary>
    /// Takes the whole quantity from the first code, in ordinal order, that matches and has enough.
    /// E.g. required 2 with remaining {a:1, b:5} skips a and takes 2 of b, leaving b at 3.
    /// </summary>
    static bool AllocateOneCode(Dictionary<string, int> remaining, int required,
        Func<string, bool> matches, Dictionary<string, int> allocated)
    {
        foreach (var code in remaining.Keys.OrderBy(code => code, StringComparer.Ordinal))
        {
            if (!matches(code) || remaining[code] < required) continue;
            remaining[code] -= required;
            allocated.TryGetValue(code, out var previous);
            allocated[code] = previous + required;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Spreads the quantity across matching codes in ordinal order. E.g. required 4 with remaining
    /// {a:3, b:5} takes 3 of a and 1 of b, leaving {a:0, b:4}, and returns true only when all 4
    /// were found. A required count of 0 succeeds at once.
    /// </summary>
    static bool Allocate(Dictionary<string, int> remaining, int required,
        Func<string, bool> matches, Dictionary<string, int> allocated)
    {
        foreach (var code in remaining.Keys.OrderBy(code => code, StringComparer.Ordinal).ToArray())
        {
            if (required <= 0) break;
            if (!matches(code) || remaining[code] <= 0) continue;
            int use = Math.Min(required, remaining[code]);
            remaining[code] -= use;
            allocated.TryGetValue(code, out var previous);
            allocated[code] = previous + use;
            required -= use;
        }
        return required == 0;
    }
}
