/*
 * Draws a gasometer's bell mesh each frame, raised above its block by a height that follows the
 * holder's fill level. The constructor tesselates and uploads the bell shape once and seeds both
 * fill values from the block entity. Update copies the latest fill into targetFill, and
 * OnRenderFrame eases the drawn height toward it, so Update sets where the bell heads while the
 * frame rate sets how fast it gets there. If the shape is missing, the mesh stays null and every
 * frame returns early. Dispose unregisters the renderer and frees the mesh.
 */
using System;
using IndustrialStory.PipeNetwork.BlockEntities;
using IndustrialStory.PipeNetwork.Blocks;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    /// <summary>
    /// Draws the gasometer's bell: a cylinder that rides up and down with the
    /// gas inside the holder.
    /// </summary>
    public class GasometerBellRenderer : IRenderer
    {
        private const string BellShapePath = "industrialstory:shapes/block/gasometer/bell.json";

        private readonly BlockPos pos;
        private readonly ICoreClientAPI api;
        private readonly BlockEntityGasometer blockEntity;
        private MultiTextureMeshRef bellMeshRef;

        // The rendered fill eases toward the target fill each frame (see OnRenderFrame).
        private float renderedFill;
        private float targetFill;

        public double RenderOrder => 0.5;
        public int RenderRange => 36;
        private readonly Matrixf modelMat = new Matrixf();

        public GasometerBellRenderer(BlockEntityGasometer be, ICoreClientAPI capi)
        {
            this.pos = be.Pos;
            this.api = capi;
            this.blockEntity = be;

            bellMeshRef = BuildMesh();
            // Starting renderedFill at the current fill keeps the bell from sliding up from zero
            // when the renderer is created.
            renderedFill = targetFill = be.FillLevel;
        }

        private MultiTextureMeshRef BuildMesh()
        {
            Shape shape = Shape.TryGet(api, new AssetLocation(BellShapePath));
            if (shape == null)
            {
                api.Logger.Warning("[IndustrialStory] Gasometer bell shape '{0}' is missing; bell will not render.", BellShapePath);
                return null;
            }

            // The gasometer's block is passed as the texture source when the bell shape is
            // tesselated.
            api.Tesselator.TesselateShape(blockEntity.Block, shape, out MeshData mesh);
            return api.Render.UploadMultiTextureMesh(mesh);
        }

        public void Update()
        {
            targetFill = blockEntity.FillLevel;
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (bellMeshRef == null) return;

            // Each frame closes the fraction deltaTime * 4 of the gap, capped at 1 so a long frame
            // lands on the target instead of overshooting. At 60 fps (deltaTime ≈ 0.0167) about
            // 6.7% of the gap closes per frame, so easing from 0 toward 1 gives about 0.067 after
            // one frame.
            renderedFill += (targetFill - renderedFill) * Math.Min(1f, deltaTime * 4f);

            IRenderAPI rapi = api.Render;
            // The model matrix subtracts the camera position so the bell is drawn in
            // camera-relative coordinates, matching CameraMatrixOriginf as the view matrix.
            Vec3d cameraPos = api.World.Player.Entity.CameraPos;

            IStandardShaderProgram prog = rapi.StandardShader;
            prog.Use();
            prog.RgbaAmbientIn = rapi.AmbientColor;
            prog.RgbaFogIn = rapi.FogColor;
            prog.FogMinIn = rapi.FogMin;
            prog.FogDensityIn = rapi.FogDensity;
            prog.RgbaTint = ColorUtil.WhiteArgbVec;
            prog.DontWarpVertices = 0;
            prog.ExtraGodray = 0;
            prog.AddRenderFlags = 0;
            prog.NormalShaded = 1;
            prog.ExtraGlow = 0;
            // Light is sampled at the base block, so the bell keeps that block's lighting as it
            // rises.
            prog.RgbaLightIn = api.World.BlockAccessor.GetLightRGBs(pos.X, pos.Y, pos.Z);
            prog.RgbaGlowIn = new Vec4f();

            // Raised 1/16 off the floor, rising as the holder is filled.
            modelMat
                .Identity()
                .Translate(pos.X - cameraPos.X, pos.Y - cameraPos.Y, pos.Z - cameraPos.Z)
                .Translate(0, BlockGasometer.BellSeatOffsetBlocks + renderedFill * BlockGasometer.BellTravelBlocks, 0);
            prog.ModelMatrix = modelMat.Values;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;
            prog.ViewMatrix = rapi.CameraMatrixOriginf;

            rapi.RenderMultiTextureMesh(bellMeshRef, "tex", 0);

            prog.Stop();
        }

        public void Dispose()
        {
            // Only the Opaque stage is unregistered here.
            api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);

            bellMeshRef?.Dispose();
            // Nulling the reference makes a repeated Dispose harmless, and any later frame returns
            // at the null check.
            bellMeshRef = null;
        }
    }
}
