// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): a width and height, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    public class Size2i
    {
        public int Width;
        public int Height;

        public Size2i() { }

        public Size2i(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }
}
