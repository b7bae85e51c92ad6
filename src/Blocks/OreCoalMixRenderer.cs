using Vintagestory.API.Client;
using Vintagestory.API.Common;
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

        // The mix lies over the middle of the block, in voxels of a sixteenth.
        private const float MixWidth = 12f / 16f;

        private MeshRef mixMeshRef;
        private readonly int mixTextureId;
        private readonly Matrixf modelMat = new Matrixf();

        public OreCoalMixRenderer(BlockPos pos, ICoreClientAPI capi)
        {
            this.pos = pos;
            this.capi = capi;

            mixTextureId = capi.Render.GetOrLoadTexture(new AssetLocation("game:block/coal/charcoal.png"));

            // A unit cube, scaled to the fill when drawn.
            MeshData mixMesh = CubeMeshUtil.GetCube(0.5f, 0.5f, new Vec3f(0, 0, 0));
            mixMesh.Flags = new int[mixMesh.VerticesCount];
            mixMeshRef = capi.Render.UploadMesh(mixMesh);
        }

        public void SetFillLevel(float level) => fillLevel = level;

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (fillLevel <= 0 || mixMeshRef == null) return;

            IRenderAPI rapi = capi.Render;
            Vec3d cameraPos = capi.World.Player.Entity.CameraPos;

            rapi.GlDisableCullFace();
            rapi.GlToggleBlend(true, EnumBlendMode.Standard);

            IStandardShaderProgram prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z, null);
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;

            // The glow level is a quarter of the fire's temperature.
            float[] glowColor = ColorUtil.GetIncandescenceColorAsColor4f(glowLevel * 4);
            prog.RgbaGlowIn = new Vec4f(glowColor[0], glowColor[1], glowColor[2], glowLevel / 255f);
            prog.ExtraGlow = glowLevel;
            prog.TempGlowMode = 1;

            rapi.BindTexture2d(mixTextureId);
            float height = fillLevel / 16f;
            prog.ModelMatrix = modelMat
                .Identity()
                .Translate(pos.X - cameraPos.X, pos.Y - cameraPos.Y, pos.Z - cameraPos.Z)
                .Translate(0.5f, height / 2, 0.5f)
                .Scale(MixWidth, height, MixWidth)
                .Values;
            rapi.RenderMesh(mixMeshRef);

            prog.TempGlowMode = 0;
            prog.Stop();
            rapi.GlEnableCullFace();
        }

        public void Dispose()
        {
            capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
            mixMeshRef?.Dispose();
            mixMeshRef = null;
        }
    }
}
