// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): a vector of ints, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    /// <summary>A block offset or direction in whole numbers.</summary>
    public class Vec3i
    {
        public int X;
        public int Y;
        public int Z;

        public Vec3i() { }

        public Vec3i(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
    }
}
