namespace IndustrialStory
{
    /// <summary>A crucible-slot collectible, other than a smelting container, that opens the furnace's cooking slots.</summary>
    public interface IHasCookingSlots
    {
    }
}
