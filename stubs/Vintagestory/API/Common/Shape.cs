// Stand-in for the Vintage Story API (Vintagestory.API.Common): shapes read from JSON shape files, model transforms and baked
// textures, written from the mod's callers.
using Newtonsoft.Json;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>A model: cuboid elements (with children) and the textures their faces name.</summary>
    public class Shape
    {
        public Dictionary<string, AssetLocation> Textures = new();
        public ShapeElement[] Elements = System.Array.Empty<ShapeElement>();
        public int TextureWidth = 16, TextureHeight = 16;

        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath) => api.Assets.TryGet(shapePath)?.ToObject<Shape>();
    }

    public class ShapeElement
    {
        public string Name;
        public double[] From = new double[3], To = new double[3];
        public double[] RotationOrigin;
        public double RotationX, RotationY, RotationZ;
        public double ScaleX = 1, ScaleY = 1, ScaleZ = 1;
        public ShapeElement[] Children;
        /// <summary>The faces in the order north, east, south, west, up, down (null: no face).</summary>
        [JsonIgnore] public ShapeElementFace[] FacesResolved = new ShapeElementFace[6];

        [JsonProperty]
        public Dictionary<string, ShapeElementFace> Faces
        {
            set { foreach (var (code, face) in value) FacesResolved[BlockFacing.FromCode(code).Index] = face; }
        }
    }

    public class ShapeElementFace
    {
        private string texture;
        /// <summary>The texture code, without the "#" the shape file writes before it.</summary>
        public string Texture { get => texture; set => texture = value?.TrimStart('#'); }
        public float[] Uv;
    }

    public class ModelTransform
    {
        public Vec3f Translation, Rotation, Origin, ScaleXYZ;

        public ModelTransform EnsureDefaultValues()
        {
            Translation ??= new Vec3f();
            Rotation ??= new Vec3f();
            Origin ??= new Vec3f(0.5f, 0.5f, 0.5f);
            ScaleXYZ ??= new Vec3f(1, 1, 1);
            return this;
        }
    }

    /// <summary>A texture as placed in the texture atlas.</summary>
    public class BakedCompositeTexture
    {
        public AssetLocation BakedName;
        public int TextureSubId;
    }
}
