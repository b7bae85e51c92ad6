// Stand-in for the Vintage Story API (Vintagestory.API.Client): rendering, textures, tesselation, GUI and input, written from
// the mod's callers. Meshes hold real vertex data; nothing is drawn on a screen.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumBlendMode { Standard, PremultipliedAlpha }
    public enum EnumChunkRenderPass { OpaqueNoCull = 1, Transparent = 3 }

    /// <summary>A mesh uploaded to the graphics card.</summary>
    public class MeshRef : IDisposable
    {
        public bool Disposed;
        public void Dispose() => Disposed = true;
    }

    public class MultiTextureMeshRef : MeshRef { }

    public class LoadedTexture : IDisposable
    {
        public LoadedTexture(ICoreClientAPI capi) { }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) : this(capi) { TextureId = textureId; Width = width; Height = height; }
        public int TextureId { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Dispose only clears the id, whereas the game's LoadedTexture also deletes the texture
        /// from the graphics card.
        /// </summary>
        public virtual void Dispose() => TextureId = 0;
    }

    /// <summary>Where a texture sits in a texture atlas (uv coordinates from 0 to 1).</summary>
    public class TextureAtlasPosition
    {
        public float x1, y1, x2 = 1, y2 = 1;
    }

    public interface ITexPositionSource
    {
        TextureAtlasPosition this[string textureCode] { get; }
        Size2i AtlasSize { get; }
    }

    /// <summary>The game's standard shader; its uniforms take values and nothing is drawn.</summary>
    public interface IStandardShaderProgram
    {
        void Use() { }
        void Stop() { }
        Vec3f RgbaAmbientIn { set { } }
        Vec4f RgbaFogIn { set { } }
        Vec4f RgbaTint { set { } }
        Vec4f RgbaLightIn { set { } }
        Vec4f RgbaGlowIn { set { } }
        Vec4f AverageColor { set { } }
        float FogMinIn { set { } }
        float FogDensityIn { set { } }
        float ExtraGodray { set { } }
        int DontWarpVertices { set { } }
        int AddRenderFlags { set { } }
        int NormalShaded { set { } }
        int ExtraGlow { set { } }
        int TempGlowMode { set { } }
        float[] ModelMatrix { set { } }
        float[] ViewMatrix { set { } }
        float[] ProjectionMatrix { set { } }
    }

    /// <summary>Uploads and draws meshes and textures; uploading keeps a reference, drawing does nothing.</summary>
    public interface IRenderAPI
    {
        IStandardShaderProgram StandardShader { get; }
        /// <summary>
        /// Each read gives the values of a fresh Matrixf, not the game's current projection or
        /// camera matrix.
        /// </summary>
        float[] CurrentProjectionMatrix => new Matrixf().Values;
        float[] CameraMatrixOriginf => new Matrixf().Values;
        Vec3f AmbientColor => new Vec3f(1, 1, 1);
        Vec4f FogColor => new Vec4f(1, 1, 1, 1);
        float FogMin => 0;
        float FogDensity => 0;
        MeshRef UploadMesh(MeshData data) => new MeshRef();
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new MultiTextureMeshRef();
        void RenderMesh(MeshRef meshRef) { }
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0) { }
        /// <summary>
        /// Position and color multiplier are ignored, and the shader is returned without Use being
        /// called. The game's version starts the shader and sets the light and fog for that block
        /// position.
        /// </summary>
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null) => StandardShader;
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) { }
        void GlEnableCullFace() { }
        void GlDisableCullFace() { }
        int GetOrLoadTexture(AssetLocation name);
        void BindTexture2d(int textureid) { }
        void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true);
        void Render2DTexturePremultipliedAlpha(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null) { }
        void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50) { }
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodLevel = 1);
    }

    public interface ITesselatorAPI
    {
        void TesselateBlock(Block block, out MeshData modeldata);
        void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null);
    }

    public interface ITextureAtlasAPI
    {
        Size2i Size { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
        bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, Func<object> onCreate = null, float alphaTest = 0);
        int GetAverageColor(int textureSubId);
    }

    public interface IInputAPI
    {
        int MouseX => 0;
        int MouseY => 0;
    }

    public class TextTextureUtil
    {
        private readonly ICoreClientAPI capi;
        public TextTextureUtil(ICoreClientAPI capi) { this.capi = capi; }
        /// <summary>
        /// No texture is made here, unlike the game, which measures and draws the text. The id is
        /// 0, the width is half the font size per character and the height is the font size.
        /// </summary>
        public virtual LoadedTexture GenTextTexture(string text, CairoFont font)
            => new LoadedTexture(capi, 0, (int)(text.Length * font.UnscaledFontsize / 2), (int)font.UnscaledFontsize);
    }

    public interface IGuiAPI
    {
        TextTextureUtil TextTexture { get; }
        List<GuiDialog> OpenedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
    }

    /// <summary>Vertices (xyz, uv, rgba, flags), triangle indices and per-quad facing and render pass.</summary>
    public class MeshData
    {
        public float[] xyz = System.Array.Empty<float>();
        public float[] Uv = System.Array.Empty<float>();
        public byte[] Rgba = System.Array.Empty<byte>();
        public int[] Flags = System.Array.Empty<int>();
        public int[] Indices = System.Array.Empty<int>();
        public byte[] XyzFaces = System.Array.Empty<byte>();
        public short[] RenderPassesAndExtraBits = System.Array.Empty<short>();
        public int RenderPassCount;

        /// <summary>
        /// The flag is ignored and every array starts empty. Counts come from array lengths here,
        /// so VerticesCount is xyz.Length / 3, whereas the game's MeshData keeps separate counts
        /// beside arrays that may be larger.
        /// </summary>
        public MeshData(bool initialiseArrays = true) { }

        public int VerticesCount => xyz.Length / 3;
        public int XyzFacesCount => XyzFaces.Length;

        public MeshData AddMeshData(MeshData data)
        {
            int offset = VerticesCount;
            Indices = [.. Indices, .. data.Indices.Select(i => i + offset)];
            xyz = [.. xyz, .. data.xyz];
            Uv = [.. Uv, .. data.Uv];
            Rgba = [.. Rgba, .. data.Rgba];
            Flags = [.. Flags, .. data.Flags];
            XyzFaces = [.. XyzFaces, .. data.XyzFaces];
            RenderPassesAndExtraBits = [.. RenderPassesAndExtraBits, .. data.RenderPassesAndExtraBits];
            RenderPassCount = RenderPassesAndExtraBits.Length;
            return this;
        }

        public MeshData Clone()
        {
            var copy = (MeshData)MemberwiseClone();
            copy.xyz = [.. xyz]; copy.Uv = [.. Uv]; copy.Rgba = [.. Rgba]; copy.Flags = [.. Flags]; copy.Indices = [.. Indices];
            copy.XyzFaces = [.. XyzFaces]; copy.RenderPassesAndExtraBits = [.. RenderPassesAndExtraBits];
            return copy;
        }

        public MeshData Translate(float x, float y, float z)
        {
            for (int i = 0; i + 2 < xyz.Length; i += 3) { xyz[i] += x; xyz[i + 1] += y; xyz[i + 2] += z; }
            return this;
        }

        public MeshData Translate(Vec3f offset) => Translate(offset.X, offset.Y, offset.Z);

        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
        {
            for (int i = 0; i + 2 < xyz.Length; i += 3)
            {
                xyz[i] = origin.X + (xyz[i] - origin.X) * scaleX;
                xyz[i + 1] = origin.Y + (xyz[i + 1] - origin.Y) * scaleY;
                xyz[i + 2] = origin.Z + (xyz[i + 2] - origin.Z) * scaleZ;
            }
            return this;
        }

        /// <summary>Rotates every vertex about the origin by the matrix RotX·RotY·RotZ (radians): about Z first, then Y, then X.</summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
        {
            for (int i = 0; i + 2 < xyz.Length; i += 3)
            {
                float x = xyz[i] - origin.X, y = xyz[i + 1] - origin.Y, z = xyz[i + 2] - origin.Z;
                (x, y) = (x * MathF.Cos(radZ) - y * MathF.Sin(radZ), x * MathF.Sin(radZ) + y * MathF.Cos(radZ));
                (x, z) = (x * MathF.Cos(radY) + z * MathF.Sin(radY), z * MathF.Cos(radY) - x * MathF.Sin(radY));
                (y, z) = (y * MathF.Cos(radX) - z * MathF.Sin(radX), y * MathF.Sin(radX) + z * MathF.Cos(radX));
                xyz[i] = x + origin.X; xyz[i + 1] = y + origin.Y; xyz[i + 2] = z + origin.Z;
            }
            return this;
        }

        /// <summary>Scales and rotates about the transform's origin, then moves by its translation.</summary>
        public MeshData ModelTransform(ModelTransform transform)
        {
            Scale(transform.Origin, transform.ScaleXYZ.X, transform.ScaleXYZ.Y, transform.ScaleXYZ.Z);
            Rotate(transform.Origin, transform.Rotation.X * GameMath.DEG2RAD, transform.Rotation.Y * GameMath.DEG2RAD, transform.Rotation.Z * GameMath.DEG2RAD);
            return Translate(transform.Translation);
        }
    }

    public static class QuadMeshUtil
    {
        /// <summary>A square from -1 to 1 in x and y, facing +z.</summary>
        public static MeshData GetQuad()
            => CubeMeshUtil.Box(new Vec3f(-1, -1, 0), new Vec3f(1, 1, 0), face => face == 2 ? new float[] { 0, 0, 1, 1 } : null);
    }

    public static class CubeMeshUtil
    {
        public static MeshData GetCube(float scaleH, float scaleV, Vec3f translate)
            => Box(new Vec3f(-scaleH, -scaleV, -scaleH), new Vec3f(scaleH, scaleV, scaleH), face => new float[] { 0, 0, 1, 1 }).Translate(translate);

        // The corners of each face (north, east, south, west, up, down) as x, y, z picks of from (0) or to (1).
        private static readonly string[] FaceCorners = { "100000010110", "101100110111", "001101111011", "000001011010", "011111110010", "000100101001" };

        /// <summary>A box from one corner to the other, one quad per face whose uv (u1, v1, u2, v2) is given.</summary>
        internal static MeshData Box(Vec3f from, Vec3f to, Func<int, float[]> faceUv)
        {
            var mesh = new MeshData();
            for (int face = 0; face < 6; face++)
            {
                float[] uv = faceUv(face);
                if (uv == null) continue;
                var quad = new MeshData
                {
                    xyz = FaceCorners[face].Select((bit, i) => bit == '0' ? Pick(from, i % 3) : Pick(to, i % 3)).ToArray(),
                    Uv = new[] { uv[0], uv[3], uv[2], uv[3], uv[2], uv[1], uv[0], uv[1] },
                    Rgba = Enumerable.Repeat((byte)255, 16).ToArray(),
                    Flags = new int[4],
                    Indices = new[] { 0, 1, 2, 0, 2, 3 },
                    XyzFaces = new[] { (byte)(face + 1) },
                    RenderPassesAndExtraBits = new short[1],
                };
                mesh.AddMeshData(quad);
            }
            return mesh;
        }

        private static float Pick(Vec3f v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;
    }
}
