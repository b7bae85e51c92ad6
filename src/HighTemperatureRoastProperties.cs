/*
 * Reads an item's hightempRoastProps attribute into an output stack, an input-to-output ratio and
 * a roasting temperature. TryResolve returns false, with properties left null, when the attribute
 * is absent or its output does not resolve.
 */
using Vintagestory.API.Common;

namespace IndustrialStory;

/// <summary>
/// Explicit roast behavior declared in an item's "hightempRoastProps" attributes.
/// </summary>
public sealed class HighTemperatureRoastProperties
{
    public const float DefaultTemperature = 1000f;

    public ItemStack Output { get; }
    public int Ratio { get; }
    public float Temperature { get; }

    HighTemperatureRoastProperties(ItemStack output, int ratio, float temperature)
    {
        Output = output;
        Ratio = ratio;
        Temperature = temperature;
    }

    public static bool TryResolve(
        IWorldAccessor world,
        ItemStack input,
        out HighTemperatureRoastProperties? properties)
    {
        properties = null;
        var value = input?.Collectible?.Attributes?["hightempRoastProps"];
        if (value?.Exists != true) return false;

        var output = value["output"].AsObject<JsonItemStack>();
        // input and its Collectible are non-null here, because value exists.
        if (output?.Resolve(world, $"high-temperature roast output for {input.Collectible.Code}") != true
            || output.ResolvedItemstack == null)
        {
            return false;
        }

        // The output is cloned so each instance owns its stack; ratio is at least 1 and defaults
        // to 1, and temperature defaults to 1000.
        properties = new HighTemperatureRoastProperties(
            output.ResolvedItemstack.Clone(),
            Math.Max(1, value["ratio"].AsInt(1)),
            value["temperature"].AsFloat(DefaultTemperature));
        return true;
    }
}
