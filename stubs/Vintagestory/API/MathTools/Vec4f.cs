// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): a 4D vector of floats (also an RGBA colour), written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    public class Vec4f
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vec4f() { }

        public Vec4f(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z + ", w=" + W;
    }
}
