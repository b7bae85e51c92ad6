// Stand-in for the Vintage Story API (Vintagestory.API.Client): the client side's API, its players and renderers, written from the mod's callers.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Opaque }

    /// <summary>Something drawn every frame at a render stage.</summary>
    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface IClientEventAPI
    {
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        ILoadedSound LoadSound(SoundParams param);
    }

    public interface IClientPlayer : IPlayer
    {
        /// <summary>
        /// Does nothing in this stub; in the game, this plays the given first-person hand animation
        /// for the client player.
        /// </summary>
        void TriggerFpAnimation(EnumHandInteract anim) { }
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        new IClientWorldAccessor World { get; }
        IRenderAPI Render { get; }
        IGuiAPI Gui { get; }
        IInputAPI Input { get; }
        ITesselatorAPI Tesselator { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        ITextureAtlasAPI ItemTextureAtlas { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }
}
