// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): a 2D vector of doubles, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    public class Vec2d
    {
        public double X;
        public double Y;

        public Vec2d() { }

        public Vec2d(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
