/*
 * Draws a furnace's coke bed as a textured cube, plus the crucible sitting in it, both glowing by
 * the furnace temperature. The constructor loads the coke texture and uploads the cube once. Each
 * frame compares the crucible stack's code with the last one seen and rebuilds the crucible mesh
 * only when it differs. An inserted, removed or swapped crucible therefore shows on the next
 * frame, and the frame then draws whichever parts are present. The crucible mesh is placed by its
 * item attributes and turned to the furnace block's rotation. Dispose unregisters the renderer and
 * frees both meshes.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// <summary>
    /// The wind furnace's contents: a glowing coke pile while it has fuel or
    /// burns, and the crucible on top of it, placed by the crucible's
    /// InBrickFurnaceProps or InFirePitProps transform.
    /// </summary>
    public class WindFurnaceContentsRenderer : IRenderer
    {
        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        private readonly BlockEntityWindFurnace be;
        private readonly BlockPos pos;
        private readonly ICoreClientAPI capi;
        private MeshRef cokeMeshRef;
        private MultiTextureMeshRef crucibleMeshRef;
        private int cokeTextureId;
        private string lastCrucibleCode;
        private readonly Matrixf modelMat = new Matrixf();

        public WindFurnaceContentsRenderer(BlockEntityWindFurnace be, ICoreClientAPI capi)
        {
            this.be = be;
            this.pos = be.Pos;
            this.capi = capi;

            // Loaded once here; the same texture id is rebound on every frame that draws coke.
            cokeTextureId = capi.Render.GetOrLoadTexture(new AssetLocation("game:block/coal/coke.png"));

            // The coke pile: a plain cube textured with coke.
            MeshData cokeMesh = CubeMeshUtil.GetCube(0.45f, 0.42f, new Vec3f(0, 0, 0));
            // One zero flag per vertex, sized from the mesh's own vertex count so the array always
            // matches it.
            cokeMesh.Flags = new int[cokeMesh.VerticesCount];
            cokeMeshRef = capi.Render.UploadMesh(cokeMesh);
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            // Coke shows while the furnace has fuel or is burning, so it stays visible while the
            // last fuel burns.
            bool hasCoke = be.HasFuel || be.IsBurning;

            // The crucible's mesh tracks its stack: rebuilt whenever the stack's
            // code changes, disposed when it goes.
            ItemStack crucible = be.CrucibleStack;
            // Only the code string is compared. An empty slot gives null, so removing the crucible
            // also triggers a rebuild, which disposes the mesh. A stack with the same code but
            // different contents does not trigger a rebuild.
            string crucibleCode = crucible?.Collectible?.Code?.ToString();
            if (crucibleCode != lastCrucibleCode)
            {
                RebuildCrucibleMesh(crucible);
                lastCrucibleCode = crucibleCode;
            }
            // The Disposed check keeps a freed mesh from being drawn.
            bool hasCrucible = crucibleMeshRef != null && !crucibleMeshRef.Disposed;

            // Returning before any GL state change means nothing has to be restored on this path.
            if (!hasCoke && !hasCrucible) return;

            float temp = be.furnaceTemperature;

            IRenderAPI rapi = capi.Render;
            Vec3d cameraPos = capi.World.Player.Entity.CameraPos;

            rapi.GlDisableCullFace();
            rapi.GlToggleBlend(true, EnumBlendMode.Standard);

            IStandardShaderProgram prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z, null);
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;

            // A material glow above 500 °C.
            float[] glowColor = ColorUtil.GetIncandescenceColorAsColor4f((int)temp);
            // Same curve as the other hot renderers: 500 °C or below gives no glow, 800 °C gives
            // 100, and 1265 °C or above gives the full 255.
            int glow = (int)GameMath.Clamp((temp - 500) / 3, 0, 255);
            prog.RgbaGlowIn = new Vec4f(glowColor[0], glowColor[1], glowColor[2], glow / 255f);
            prog.ExtraGlow = glow;
            prog.TempGlowMode = 1;

            // The coke pile.
            if (hasCoke && cokeMeshRef != null)
            {
                rapi.BindTexture2d(cokeTextureId);
                // The cube is built around the origin, so it is moved to the block's horizontal
                // centre and lifted by 0.42, the same value passed as its vertical size.
                prog.ModelMatrix = modelMat
                    .Identity()
                    .Translate(pos.X - cameraPos.X, pos.Y - cameraPos.Y, pos.Z - cameraPos.Z)
                    .Translate(0.5f, 0.42f, 0.5f)
                    .Values;
                rapi.RenderMesh(cokeMeshRef);
            }

            // The crucible, drawn through the multi-texture path.
            if (hasCrucible)
            {
                // Only the camera-relative offset is applied, because the crucible mesh already
                // carries its attribute transform and rotation. No texture is bound here; the
                // multi-texture mesh supplies its own textures to the "tex" sampler.
                prog.ModelMatrix = modelMat
                    .Identity()
                    .Translate(pos.X - cameraPos.X, pos.Y - cameraPos.Y, pos.Z - cameraPos.Z)
                    .Values;
                rapi.RenderMultiTextureMesh(crucibleMeshRef, "tex", 0);
            }

            prog.TempGlowMode = 0;
            prog.Stop();
            rapi.GlEnableCullFace();
        }

        /// <summary>
        /// Tesselates the crucible's block and applies its InBrickFurnaceProps
        /// transform, or its InFirePitProps transform when that is absent, then
        /// turns it with the furnace block's shape rotation.
        /// </summary>
        private void RebuildCrucibleMesh(ItemStack crucible)
        {
            crucibleMeshRef?.Dispose();
            crucibleMeshRef = null;

            // With no stack, or a stack that is not a block, the mesh stays null and hasCrucible
            // is false on later frames.
            if (crucible?.Block == null) return;

            capi.Tesselator.TesselateBlock(crucible.Block, out MeshData mesh);
            JsonObject attrObj = null;
            // Brick-furnace props win when present; fire-pit props are the fallback. Both are
            // parsed into the same InFirePitProps type below.
            if (crucible.ItemAttributes?["inBrickFurnaceProps"]?.Exists == true) attrObj = crucible.ItemAttributes["inBrickFurnaceProps"];
            else if (crucible.ItemAttributes?["inFirePitProps"]?.Exists == true) attrObj = crucible.ItemAttributes["inFirePitProps"];
            if (attrObj != null)
            {
                InFirePitProps props = attrObj.AsObject<InFirePitProps>();
                if (props?.Transform != null)
                {
                    // Unset transform fields are filled with defaults before the transform is
                    // applied to the mesh.
                    props.Transform.EnsureDefaultValues();
                    mesh.ModelTransform(props.Transform);
                }
            }

            float rotY = be.Block?.Shape?.rotateY ?? 0;
            // The rotation is about the block centre, converted from degrees, so a shape rotateY
            // of 90 turns the crucible by π/2 radians.
            if (rotY != 0) mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, rotY * GameMath.DEG2RAD, 0);

            crucibleMeshRef = capi.Render.UploadMultiTextureMesh(mesh);
        }

        public void Dispose()
        {
            // Only the Opaque stage is unregistered before both meshes are freed.
            capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);

            cokeMeshRef?.Dispose();
            crucibleMeshRef?.Dispose();
        }
    }
}
