/*
 * Declares three enums for hearth slot categories, ore smashing requirements and blast furnace
 * ingredients.
 */
namespace IndustrialStory;

public enum HearthSlotCategory
{
    Empty,
    Roast,
    Smelt,
    Puddle
}

public enum OreSmashRequirement
{
    None,
    AnyHammer,
    MetalHammer
}

public enum EnumBlastFurnaceIngredient
{
    None,
    Ore,
    Fuel,
    Flux
}
