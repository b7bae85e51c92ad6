// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): packed colours and glow colours, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    /// <summary>Colours packed in an int as alpha, red, green, blue from the highest byte down.</summary>
    public static class ColorUtil
    {
        public const int WhiteArgb = unchecked((int)0xFFFFFFFF);

        /// <summary>Opaque white as a 0..1 RGBA vector (shared: do not change it).</summary>
        public static readonly Vec4f WhiteArgbVec = new Vec4f(1, 1, 1, 1);

        public static int ToRgba(int a, int r, int g, int b) => (a & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF);

        /// <summary>A packed colour as a 0..1 vector (X red, Y green, Z blue, W alpha).</summary>
        public static Vec4f ToRGBAVec4f(int color)
            => new Vec4f((color >> 16 & 0xFF) / 255f, (color >> 8 & 0xFF) / 255f, (color & 0xFF) / 255f, (color >> 24 & 0xFF) / 255f);

        /// <summary>
        /// The glow of hot metal at a temperature in °C as red, green, blue, alpha in 0..1: none below 500 °C,
        /// then dull red turning orange, yellow and white as it heats up, fully opaque from 1100 °C.
        /// </summary>
        public static float[] GetIncandescenceColorAsColor4f(int temperature)
        {
            if (temperature < 500) return new float[] { 0, 0, 0, 0 };
            float red = GameMath.Clamp(0.5f + (temperature - 500) / 400f, 0, 1);
            float green = GameMath.Clamp((temperature - 700) / 800f, 0, 1);
            float blue = GameMath.Clamp((temperature - 1200) / 1000f, 0, 1);
            float alpha = GameMath.Clamp((temperature - 500) / 600f, 0, 1);
            return new float[] { red, green, blue, alpha };
        }
    }
}
