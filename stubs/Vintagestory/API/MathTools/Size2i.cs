// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): a width and height, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    public class Size2i
    {
    }
}
