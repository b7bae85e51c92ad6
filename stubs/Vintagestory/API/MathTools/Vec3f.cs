// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): a vector of floats, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    /// <summary>A position, direction or rotation in floats. Add changes this vector and returns it.</summary>
    public class Vec3f
    {
        public float X;
        public float Y;
        public float Z;

        public Vec3f() { }

        public Vec3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vec3f Add(float x, float y, float z)
        {
            X += x;
            Y += y;
            Z += z;
            return this;
        }

        public static Vec3f operator *(Vec3f vector, float factor) => new Vec3f(vector.X * factor, vector.Y * factor, vector.Z * factor);

        public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
    }
}
