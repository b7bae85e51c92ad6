using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    /// <summary>
    /// A heap's contents while it is hot: the contents glow by their
    /// temperature. The contents meshes come from
    /// <see cref="BlockEntityHearthHeap.BuildContentsMeshes"/>, and the glow
    /// goes in through the shader's material glow.
    /// </summary>
    public class HearthHeapRenderer : IRenderer
    {
        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        private readonly BlockPos pos;
        private readonly ICoreClientAPI api;
        private readonly BlockEntityHearthHeap blockEntity;

        private readonly List<MultiTextureMeshRef> contentsRefs = new List<MultiTextureMeshRef>();
        /// <summary>
        /// -1 forces a rebuild on the first drawn frame, provided ContentsVersion is never -1.
        /// </summary>
        private int uploadedVersion = -1;

        private readonly Matrixf modelMat = new Matrixf();

        public HearthHeapRenderer(BlockEntityHearthHeap be, ICoreClientAPI capi)
        {
            this.pos = be.Pos;
            this.api = capi;
            this.blockEntity = be;
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            // While skipped, no rebuild happens; a contents change is caught by the version check
            // on the next drawn frame.
            if (!blockEntity.UseHotRenderer || blockEntity.Count == 0) return;

            float temp = blockEntity.RenderTemperature;

            IRenderAPI rapi = api.Render;
            Vec3d cameraPos = api.World.Player.Entity.CameraPos;

            // Face culling is off only for this draw and must be turned back on at the end.
            rapi.GlDisableCullFace();
            rapi.GlToggleBlend(true, EnumBlendMode.Standard);

            // A material glow that starts around 500 °C.
            IStandardShaderProgram prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z, null);
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;
            float[] glowColor = ColorUtil.GetIncandescenceColorAsColor4f((int)temp);
            // 500 °C or less gives 0, 800 °C gives 100, and 1265 °C and above clamp to 255.
            int glow = (int)GameMath.Clamp((temp - 500) / 3, 0, 255);
            prog.RgbaGlowIn = new Vec4f(glowColor[0], glowColor[1], glowColor[2], glow / 255f);
            prog.ExtraGlow = glow;
            prog.TempGlowMode = 1;

            // The contents are block meshes with atlas UVs; the shader's
            // average color is taken from the first content stack's texture.
            if (uploadedVersion != blockEntity.ContentsVersion) RebuildContentsMeshes();
            ItemStack stack = blockEntity.FirstContentStack;
            CompositeTexture topTexture = stack?.Item?.FirstTexture ?? stack?.Block?.FirstTextureInventory;
            // Without a baked texture the shader keeps its previous average color.
            if (topTexture?.Baked != null)
            {
                prog.AverageColor = ColorUtil.ToRGBAVec4f(api.BlockTextureAtlas.GetAverageColor(topTexture.Baked.TextureSubId));
            }

            modelMat.Identity().Translate(pos.X - cameraPos.X, pos.Y - cameraPos.Y, pos.Z - cameraPos.Z);
            prog.ModelMatrix = modelMat.Values;

            foreach (MultiTextureMeshRef multiMeshRef in contentsRefs)
            {
                // Null or disposed refs are skipped rather than drawn.
                if (multiMeshRef != null && !multiMeshRef.Disposed)
                {
                    rapi.RenderMultiTextureMesh(multiMeshRef, "tex", 0);
                }
            }

            // Glow mode is reset before Stop so later users of the shared shader do not inherit
            // it.
            prog.TempGlowMode = 0;
            prog.Stop();

            rapi.GlEnableCullFace();
        }

        /// <summary>
        /// Tesselates the heap's contents
        /// (<see cref="BlockEntityHearthHeap.BuildContentsMeshes"/>) and uploads
        /// them as multi texture meshes, once per contents change
        /// (<see cref="BlockEntityHearthHeap.ContentsVersion"/>).
        /// </summary>
        private void RebuildContentsMeshes()
        {
            // The old refs are freed first, so each contents change does not leave GPU meshes
            // behind.
            DisposeContentsRefs();
            foreach (MeshData mesh in blockEntity.BuildContentsMeshes())
            {
                contentsRefs.Add(api.Render.UploadMultiTextureMesh(mesh));
            }
            // Recorded only after all meshes are uploaded.
            uploadedVersion = blockEntity.ContentsVersion;
        }

        private void DisposeContentsRefs()
        {
            foreach (MultiTextureMeshRef multiMeshRef in contentsRefs) multiMeshRef?.Dispose();
            contentsRefs.Clear();
        }

        public void Dispose()
        {
            DisposeContentsRefs();
        }
    }
}
