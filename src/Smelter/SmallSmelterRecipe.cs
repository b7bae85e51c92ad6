using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace IndustrialStory;

/// <summary>
/// One smelter, bloomery, retort or distillation recipe: the ore it takes (a code with
/// wildcards) and what it gives: molten metal, a solid product, a retort batch or a fluid.
/// </summary>
public sealed class SmallSmelterRecipe
{
    public AssetLocation? InputCode { get; set; }
    /// <summary>Only the reverberatory furnace smelts it.</summary>
    public bool ReverbOnly { get; set; }
    public float MeltingPoint { get; set; }
    public string? OutputMetal { get; set; }
    public int MetalUnits { get; set; }
    public JsonItemStack? Output { get; set; }
    public JsonItemStack? MoltenOutput { get; set; }
    public JsonItemStack? Residue { get; set; }
    /// <summary>
    /// The value is 1 when the recipe JSON leaves this field out.
    /// </summary>
    public int InputBatchSize { get; set; } = 1;
    public int MoltenUnitsPerBatch { get; set; }
    public int ResiduePerBatch { get; set; }
    public bool RequiresCatalyst { get; set; }
    public bool RequiresBellows { get; set; }
    public string? OutputFluidCode { get; set; }

    /// <summary>
    /// These are null when the output is absent, or before Resolve has run on it.
    /// </summary>
    public ItemStack? ResolvedOutputStack => Output?.ResolvedItemstack;
    public ItemStack? ResolvedMoltenOutputStack => MoltenOutput?.ResolvedItemstack;
    public ItemStack? ResolvedResidueStack => Residue?.ResolvedItemstack;

    /// <summary>
    /// A false result drops the recipe. It returns false when there is no input code or when any
    /// given output fails to resolve.
    /// </summary>
    public bool Resolve(IWorldAccessor world)
    {
        if (InputCode == null)
        {
            world.Logger.Warning("[SmallSmelter] Recipe without an input code skipped");
            return false;
        }
        foreach (var stack in new[] { Output, MoltenOutput, Residue })
        {
            if (stack != null && !stack.Resolve(world, "small smelter recipe " + InputCode)) return false;
        }
        return true;
    }

    /// <summary>
    /// A null stack, or one with no collectible code, never matches. InputCode may contain
    /// wildcards.
    /// </summary>
    public bool Matches(ItemStack? stack) => stack?.Collectible?.Code != null && WildcardUtil.Match(InputCode, stack.Collectible.Code);

    /// <summary>Units of molten metal one item of the ore gives.</summary>
    public int GetMetalUnits(ItemStack stack, ICoreAPI api) => MetalUnits;

    public string? GetOutputMetal(ItemStack stack, ICoreAPI api) => OutputMetal;

    public float GetMeltingPoint(ItemStack stack) => MeltingPoint;
}
