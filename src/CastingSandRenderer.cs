using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    /// <summary>
    /// The molten or cast metal in a casting sand mold or channel: its level (from the fill), its metal,
    /// and the glow of its temperature; a flowing channel shows the metal running through it.
    /// </summary>
    public class CastingSandRenderer : IRenderer
    {
        private readonly BlockEntityCastingSand be;
        private readonly ICoreClientAPI capi;

        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        public float FillFraction { get; private set; }
        public float Temperature { get; private set; }
        public int GlowLevel { get; private set; }
        public ItemStack? Metal { get; private set; }
        public bool ChannelFlowing { get; private set; }
        /// <summary>The metal surface of a stamped mold: y, x1, z1, x2, z2 (block units); null for the fixed molds.</summary>
        public float[]? Surface { get; private set; }

        public CastingSandRenderer(BlockEntityCastingSand be, ICoreClientAPI capi)
        {
            this.be = be;
            this.capi = capi;
        }

        /// <summary>Takes what is drawn from the block entity.</summary>
        public void Update()
        {
            ChannelFlowing = be.IsChannelFlowing;
            Metal = ChannelFlowing ? be.ChannelMetalType : be.MetalContent;
            FillFraction = be.RequiredUnits > 0 ? GameMath.Clamp((float)be.FillLevel / be.RequiredUnits, 0, 1) : 0;
            Temperature = be.MetalContent != null ? be.Temperature : ChannelFlowing ? be.ChannelPourTemperature : 0;
            GlowLevel = (int)GameMath.Clamp((Temperature - 500) / 3, 0, 255);
            Surface = be.FillLevel > 0 && be.TryGetDynamicMetalSurface(FillFraction, out float y, out float x1, out float z1, out float x2, out float z2)
                ? new[] { y, x1, z1, x2, z2 } : null;
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }

        public void Dispose() => capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
    }
}
