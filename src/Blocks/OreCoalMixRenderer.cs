using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    /// <summary>
    /// The ore and coal mix in a distillation smelter: drawn filled to the given level
    /// (in voxels) and glowing with the fire below it.
    /// </summary>
    public class OreCoalMixRenderer : IRenderer
    {
        private readonly BlockPos pos;
        private readonly ICoreClientAPI capi;
        private float fillLevel;
        public int glowLevel;

        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        public OreCoalMixRenderer(BlockPos pos, ICoreClientAPI capi)
        {
            this.pos = pos;
            this.capi = capi;
        }

        public void SetFillLevel(float level) => fillLevel = level;

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }

        public void Dispose() => capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
    }
}
