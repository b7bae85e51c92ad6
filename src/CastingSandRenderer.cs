using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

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

        // The inside of a mold without a stamped surface, and the metal's stream along a channel (block units).
        private const float MoldFloor = 0.5f, MoldDepth = 0.4375f, MoldInset = 0.125f;
        private const float ChannelY = 0.8125f, ChannelHalfWidth = 0.125f;

        private MeshRef quadRef;
        private readonly Matrixf modelMat = new Matrixf();

        public CastingSandRenderer(BlockEntityCastingSand be, ICoreClientAPI capi)
        {
            this.be = be;
            this.capi = capi;

            MeshData quad = QuadMeshUtil.GetQuad();
            quad.Rgba = new byte[16];
            quad.Rgba.Fill((byte)0xFF);
            quad.Flags = new int[16];
            quad.Uv = new[] { 1f, 1f, 0f, 1f, 0f, 0f, 1f, 0f };
            quadRef = capi.Render.UploadMesh(quad);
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

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (Metal == null || (FillFraction <= 0 && !ChannelFlowing)) return;

            IRenderAPI rapi = capi.Render;
            BlockPos pos = be.Pos;

            rapi.GlDisableCullFace();
            rapi.GlToggleBlend(true, EnumBlendMode.Standard);

            IStandardShaderProgram prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z, null);
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;
            float[] glowColor = ColorUtil.GetIncandescenceColorAsColor4f((int)Temperature);
            prog.RgbaGlowIn = new Vec4f(glowColor[0], glowColor[1], glowColor[2], GlowLevel / 255f);
            prog.ExtraGlow = GlowLevel;
            prog.TempGlowMode = 1;

            rapi.BindTexture2d(rapi.GetOrLoadTexture(MetalResolve.IngotTexture(Metal.Collectible.LastCodePart())));

            if (ChannelFlowing)
            {
                // The stream runs from the middle out to each side the channel joins.
                float a = 0.5f - ChannelHalfWidth, b = 0.5f + ChannelHalfWidth;
                DrawFlat(prog, ChannelY, a, a, b, b);
                bool[] joined = { be.ConnectedNorth || be.SmelterNorth, be.ConnectedEast || be.SmelterEast, be.ConnectedSouth || be.SmelterSouth, be.ConnectedWest || be.SmelterWest };
                foreach (BlockFacing side in BlockFacing.HORIZONTALS)
                {
                    if (!joined[side.Index]) continue;
                    Vec3i n = side.Normali;
                    DrawFlat(prog, ChannelY, n.X < 0 ? 0 : a, n.Z < 0 ? 0 : a, n.X > 0 ? 1 : b, n.Z > 0 ? 1 : b);
                }
            }
            else
            {
                float[] s = Surface ?? new[] { MoldFloor + FillFraction * MoldDepth, MoldInset, MoldInset, 1 - MoldInset, 1 - MoldInset };
                DrawFlat(prog, s[0], s[1], s[2], s[3], s[4]);
            }

            prog.TempGlowMode = 0;
            prog.Stop();
            rapi.GlEnableCullFace();
        }

        /// <summary>Draws the metal quad lying flat at height y over x1..x2, z1..z2 of the block.</summary>
        private void DrawFlat(IStandardShaderProgram prog, float y, float x1, float z1, float x2, float z2)
        {
            Vec3d cameraPos = capi.World.Player.Entity.CameraPos;
            BlockPos pos = be.Pos;
            prog.ModelMatrix = modelMat
                .Identity()
                .Translate(pos.X - cameraPos.X, pos.Y - cameraPos.Y, pos.Z - cameraPos.Z)
                .Translate((x1 + x2) / 2, y, (z1 + z2) / 2)
                .RotateX(GameMath.PIHALF)
                .Scale((x2 - x1) / 2, (z2 - z1) / 2, 1)
                .Values;
            capi.Render.RenderMesh(quadRef);
        }

        public void Dispose()
        {
            capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
            quadRef?.Dispose();
            quadRef = null;
        }
    }
}
