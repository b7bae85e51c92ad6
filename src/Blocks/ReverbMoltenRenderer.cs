/*
 * Draws a furnace's molten charge as one flat, glowing, textured quad. Each frame it scans the
 * furnace's hearth positions for heap block entities that report a molten render. It takes the
 * metal from the first such heap and the highest temperature among them, and draws nothing if no
 * heap qualifies. The quad is uploaded once in the constructor. The metal's item stack is cached
 * across frames and looked up again only when the metal code changes. That item's texture supplies
 * the shader's average color, while the ingot texture is the one bound for drawing.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace IndustrialStory
{
    /// <summary>
    /// The reverberatory furnace's molten charge: a glowing quad on the hearth
    /// floor, textured with the charge metal's ingot texture. The metal and its
    /// temperature are read from the hearth heaps under the furnace.
    /// </summary>
    public class ReverbMoltenRenderer : IRenderer
    {
        public double RenderOrder => 0.5;
        public int RenderRange => 40;

        public ReverbMoltenRenderer(BlockEntityReverberatoryFurnace furnace, ICoreClientAPI capi)
        {
            this.api = capi;
            this.furnace = furnace;

            MeshData quad = QuadMeshUtil.GetQuad();
            // The quad has four vertices, so 16 bytes give each one RGBA, all 0xFF: opaque white,
            // leaving the texture's colors unchanged.
            quad.Rgba = new byte[16];
            quad.Rgba.Fill((byte)0xFF);
            quad.Flags = new int[16];
            // One (u, v) pair per vertex in the quad's vertex order, covering the whole texture.
            quad.Uv = new[] { 1f, 1f, 0f, 1f, 0f, 0f, 1f, 0f };

            quadRef = capi.Render.UploadMesh(quad);
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            BlockPos[] positions = furnace.HearthPositions;
            // With no hearth positions known yet there is nothing to scan, so nothing is drawn.
            if (positions == null) return;

            string metal = null;
            float temp = 0;

            foreach (BlockPos p in positions)
            {
                if (api.World.BlockAccessor.GetBlockEntity(p) is not BlockEntityHearthHeap be) continue;
                if (!be.HasMoltenRender) continue;
                // The ??= keeps the first qualifying heap's metal and ignores the metals of later
                // heaps. Temperature instead takes the maximum, so heaps at 900 °C and 1200 °C
                // give 1200.
                metal ??= be.MoltenRenderMetal;
                temp = Math.Max(temp, be.RenderTemperature);
            }
            if (metal == null) return;

            // The charge is drawn at the middle hearth position.
            BlockPos pos = positions[4];

            IRenderAPI rapi = api.Render;
            Vec3d cameraPos = api.World.Player.Entity.CameraPos;

            rapi.GlDisableCullFace();
            rapi.GlToggleBlend(true, EnumBlendMode.Standard);

            IStandardShaderProgram prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z, null);
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;
            float[] glowColor = ColorUtil.GetIncandescenceColorAsColor4f((int)temp);
            // Glow is (temp - 500) / 3 clamped to 0..255. So 500 °C or below gives 0, 800 °C gives
            // 100, and 1265 °C or above saturates at 255.
            int glow = (int)GameMath.Clamp((temp - 500) / 3, 0, 255);
            prog.RgbaGlowIn = new Vec4f(glowColor[0], glowColor[1], glowColor[2], glow / 255f);
            prog.ExtraGlow = glow;
            prog.TempGlowMode = 1;

            // The metal's stack is cached per metal.
            if (metalStackFor != metal)
            {
                // If no item is found, metalStack becomes null and the average-color step is
                // skipped. metalStackFor is still set, so the lookup is not retried every frame
                // for the same metal.
                Item item = MetalResolve.BitItem(api.World, metal);
                metalStack = item != null ? new ItemStack(item, 1) : null;
                metalStackFor = metal;
            }

            CompositeTexture iconTexture = metalStack?.Item?.FirstTexture;
            if (iconTexture?.Baked != null)
            {
                prog.AverageColor = ColorUtil.ToRGBAVec4f(api.ItemTextureAtlas.GetAverageColor(iconTexture.Baked.TextureSubId));
            }

            AssetLocation ingotTexture = MetalResolve.IngotTexture(metal);
            // This bound texture is what the quad samples; the item texture above only feeds
            // AverageColor.
            int textureId = api.Render.GetOrLoadTexture(ingotTexture);
            rapi.BindTexture2d(textureId);

            // Centred on the block, rolled to lie flat and scaled by 1.5.
            prog.ModelMatrix = modelMat
                .Identity()
                .Translate(pos.X - cameraPos.X, pos.Y - cameraPos.Y, pos.Z - cameraPos.Z)
                .Translate(0.5f, MetalY, 0.5f)
                .RotateX(GameMath.PIHALF)
                .Scale(1.5f, 1.5f, 1)
                .Values;

            rapi.RenderMesh(quadRef);

            prog.TempGlowMode = 0;
            // TempGlowMode is reset before Stop so the shared standard shader does not carry
            // temperature glow into other draws.
            prog.Stop();
            rapi.GlEnableCullFace();
        }

        /// <summary>
        /// The charge's height relative to the hearth position.
        /// </summary>
        private const float MetalY = -0.24f;

        private readonly ICoreClientAPI api;
        private readonly BlockEntityReverberatoryFurnace furnace;
        private MeshRef quadRef;
        private ItemStack metalStack;
        private string metalStackFor;
        private readonly Matrixf modelMat = new Matrixf();

        public void Dispose()
        {
            quadRef?.Dispose();
            quadRef = null;
        }
    }
}
