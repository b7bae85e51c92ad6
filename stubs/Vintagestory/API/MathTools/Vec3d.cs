// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): a vector of doubles, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    /// <summary>A position or direction in the world. Add and Set change this vector and return it.</summary>
    public class Vec3d
    {
        public double X;
        public double Y;
        public double Z;

        public Vec3d() { }

        public Vec3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vec3d Set(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
            return this;
        }

        public Vec3d Add(double x, double y, double z)
        {
            X += x;
            Y += y;
            Z += z;
            return this;
        }

        public Vec3d Clone() => new Vec3d(X, Y, Z);

        public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
    }
}
