// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): math helpers and constants, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public const float PI = MathF.PI;
        public const float PIHALF = MathF.PI / 2;
        public const float DEG2RAD = MathF.PI / 180;
        public const float RAD2DEG = 180 / MathF.PI;

        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;

        public static float Min(float a, float b) => a < b ? a : b;

        public static float Sqrt(float value) => MathF.Sqrt(value);

        /// <summary>The remainder of <paramref name="k"/> / <paramref name="n"/>, always in 0..n-1.</summary>
        public static int Mod(int k, int n) => ((k % n) + n) % n;
    }
}
