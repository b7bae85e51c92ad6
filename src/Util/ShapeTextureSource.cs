/*
 * Maps texture codes named in a shape to positions in the client's block texture atlas, and
 * reports that atlas's size.
 */
using Vintagestory.API.Client;

namespace IndustrialStory
{
    public class ShapeTextureSource: ITexPositionSource
    {
        private ICoreClientAPI capi;
        private Vintagestory.API.Common.Shape shape;

        public ShapeTextureSource(ICoreClientAPI capi, Vintagestory.API.Common.Shape shape)
        {
            this.capi = capi;
            this.shape = shape;
        }

        public Vintagestory.API.MathTools.Size2i AtlasSize => this.capi.BlockTextureAtlas.Size;

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                Vintagestory.API.Common.AssetLocation assetLocation;
                // A code missing from the shape's texture map yields the atlas's unknown-texture
                // position instead of failing; a found location is resolved through the block
                // atlas.
                return !shape.Textures.TryGetValue(textureCode, out assetLocation) ? this.capi.BlockTextureAtlas.UnknownTexturePosition : this.capi.BlockTextureAtlas[assetLocation];
            }
        }
    }

}
