/*
 * Pairs a roastable input stack with its roasting properties; the roasting handbook lines read
 * these properties, for example Properties.Temperature for the temperature note.
 */
using Vintagestory.API.Common;

#nullable enable

namespace IndustrialStory;

public sealed class HighTemperatureRoastHandbookRecipe
{
    public ItemStack Input { get; }
    public HighTemperatureRoastProperties Properties { get; }

    public HighTemperatureRoastHandbookRecipe(
        ItemStack input,
        HighTemperatureRoastProperties properties)
    {
        Input = input;
        Properties = properties;
    }
}
