// Stand-in for the Vintage Story API (Vintagestory.API.Client): rendering, textures, tesselation, GUI and input.
namespace Vintagestory.API.Client
{
    public interface IRenderAPI { }
    public interface IGuiAPI { }
    public interface IInputAPI { }
    public interface ITesselatorAPI { }
    public interface ITextureAtlasAPI { }
    public interface ITerrainMeshPool { }
    public class MeshData { }
    public class LoadedTexture { }
}
