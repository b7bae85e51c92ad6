// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): a 4x4 float matrix for model transforms, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    /// <summary>
    /// A 4x4 matrix stored column by column (as OpenGL reads it). Translate, Scale and RotateX multiply this
    /// matrix on the right by the transform, so the last call applies to the model first. All return this matrix.
    /// </summary>
    public class Matrixf
    {
        public float[] Values = new float[16];

        public Matrixf()
        {
            Identity();
        }

        public Matrixf Identity()
        {
            Array.Clear(Values);
            Values[0] = Values[5] = Values[10] = Values[15] = 1;
            return this;
        }

        public Matrixf Translate(float x, float y, float z)
        {
            for (int row = 0; row < 4; row++)
            {
                Values[12 + row] += Values[row] * x + Values[4 + row] * y + Values[8 + row] * z;
            }
            return this;
        }

        public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);

        public Matrixf Scale(float x, float y, float z)
        {
            for (int row = 0; row < 4; row++)
            {
                Values[row] *= x;
                Values[4 + row] *= y;
                Values[8 + row] *= z;
            }
            return this;
        }

        /// <summary>Rotates by <paramref name="rad"/> radians about the X axis (Y turns towards Z).</summary>
        public Matrixf RotateX(float rad)
        {
            float cos = MathF.Cos(rad), sin = MathF.Sin(rad);
            for (int row = 0; row < 4; row++)
            {
                float y = Values[4 + row], z = Values[8 + row];
                Values[4 + row] = y * cos + z * sin;
                Values[8 + row] = z * cos - y * sin;
            }
            return this;
        }
    }
}
