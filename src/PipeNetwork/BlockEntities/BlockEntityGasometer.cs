using System;
using System.Text;
using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.Blocks;
using IndustrialStory.PipeNetwork.Contracts;
using IndustrialStory.PipeNetwork.Model;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.BlockEntities
{
    /// <summary>
    /// A sealed gas reservoir that exchanges continuously with the network. One medium at a time,
    /// with a water body in the tank and a bell drawn by its own renderer according to fill. There is
    /// no pump: the network's own pressure fills it, and it links up wherever a pipe faces it.
    /// <para>
    /// <b>Thread boundary:</b> fill, volume and medium are server authoritative and reach the client
    /// through the synced tree; the bell renderer is updated on each received packet and rebuild.
    /// </para>
    /// </summary>
    public class BlockEntityGasometer : BlockEntity
    {
        private const string WaterShapePath = "industrialstory:shapes/block/gasometer/water.json";

        /// <summary>
        /// Resync once the drawn fill has drifted by half a percent of capacity since the last
        /// sync.
        /// </summary>
        private const float FillSyncThreshold = 0.005f;

        private GasometerState state = new GasometerState();
        private long serverTickId;
        private long clientVentTickId;
        private float syncedFill;
        private bool venting;
        private GasometerBellRenderer renderer;
        private MeshData waterMesh;
        private bool warnedAboutMissingService;

        public double CapacityLitres => Properties.CapacityLitres;
        public double VolumeLitres => state.VolumeLitres;
        public string MediumCode => state.MediumCode;
        public bool IsVenting => venting;

        /// <summary>0 empty, 1 full. This is also how much of the bell is drawn.</summary>
        public float FillLevel => (float)state.FillFraction(Properties.CapacityLitres);

        private GasometerProperties Properties =>
            (Block as BlockGasometer)?.GasometerProperties ?? GasometerProperties.Invalid;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            if (api.Side == EnumAppSide.Server)
            {
                serverTickId = RegisterGameTickListener(UpdateExchange, 1000);
            }
            else if (api is ICoreClientAPI capi)
            {
                renderer = new GasometerBellRenderer(this, capi);
                capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "industrialstorygasometer");
                // Vent particles are client-local, spawned on a 250ms tick.
                clientVentTickId = RegisterGameTickListener(OnClientVentTick, 250);
            }
        }

        public override void OnBlockRemoved()
        {
            if (serverTickId != 0) UnregisterGameTickListener(serverTickId);
            if (clientVentTickId != 0) UnregisterGameTickListener(clientVentTickId);
            serverTickId = 0;
            clientVentTickId = 0;
            // The renderer is disposed on unload as well as on removal, so it does not keep
            // drawing a block entity that is gone.
            renderer?.Dispose();
            renderer = null;
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            renderer?.Dispose();
            renderer = null;
            base.OnBlockUnloaded();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            state.Write(tree);
            tree.SetBool("industrialstoryGasometerVenting", venting);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            // The whole state is replaced by what the tree holds, not merged into the old one.
            state = GasometerState.Read(tree);
            venting = tree.GetBool("industrialstoryGasometerVenting");
            // After loading, the drift test in UpdateExchange measures from the loaded fill.
            syncedFill = FillLevel;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            dsc.AppendLine(Lang.Get("industrialstory:gasometer-info-medium", ResolveMediumName()));
            dsc.AppendLine(Lang.Get("industrialstory:gasometer-info-volume", state.VolumeLitres,
                Properties.CapacityLitres, FillLevel * 100f));
            if (venting) dsc.AppendLine(Lang.Get("industrialstory:gasometer-info-venting"));
        }

        private string ResolveMediumName()
        {
            if (string.IsNullOrEmpty(state.MediumCode)) return Lang.Get("industrialstory:gasometer-medium-empty");
            if (!GasSystem.Registry.TryGet(state.MediumCode, out var definition) || definition.HandbookItem == null)
                return state.MediumCode;
            return new ItemStack(definition.HandbookItem).GetName();
        }

        /// <summary>
        /// Stores gas directly into the holder and syncs when anything was accepted.
        /// <para>
        /// <b>Thread boundary:</b> authority: SERVER. This is a direct mutation, not the normal
        /// network-exchange path.
        /// </para>
        /// </summary>
        public double Fill(string mediumCode, double litres, double temperatureCelsius = 20)
        {
            // Store returns the litres it accepted, which can be less than asked when the holder
            // is near full. Callers get that amount back.
            var accepted = state.Store(mediumCode, litres, temperatureCelsius, Properties.CapacityLitres);
            if (accepted > 0) Sync();
            return accepted;
        }

        /// <summary>
        /// Continuous exchange with the gas pipes around it.
        /// <para>
        /// Where a pipe's pressure is above HoldPressure, gas flows in, and once the holder is full the
        /// surplus is vented. Where it is below, the stored gas is delivered into the pipe. One flow
        /// budget per tick is shared by all faces, in face order.
        /// </para>
        /// </summary>
        public void UpdateExchange(float dt)
        {
            var properties = Properties;
            // Without capacity the holder can neither store nor deliver.
            if (properties.CapacityLitres <= 0) return;

            var service = PipeNetworkSystem.Service;
            if (service == null)
            {
                // Without a service this block can neither accept gas nor supply any. Warn once per
                // block, with the position and cause, rather than every tick.
                if (!warnedAboutMissingService && Api.Side == EnumAppSide.Server)
                {
                    warnedAboutMissingService = true;
                    Api.Logger.Warning(
                        "[IndustrialStory] Gasometer at {0} has no pipe network service; it can neither " +
                        "accept nor deliver gas. PipeNetworkSystem.RegisterService was not called for " +
                        "this server.", Pos);
                }
                return;
            }

            double litres = PipeNetworkMath.LitresPerSecondFromGameHourRate(
                properties.MaxVolumetricFlowLitresPerGameHour,
                Api.World.Calendar.SpeedOfTime, Api.World.Calendar.CalendarSpeedMul) * Math.Max(0, dt);
            // Zero dt or zero flow rate gives no budget for this tick.
            if (litres <= 0) return;

            double vented = 0;
            bool changed = false;

            foreach (var face in BlockFacing.ALLFACES)
            {
                // Once the shared budget is spent, the remaining faces are skipped this tick.
                if (litres <= 0) break;
                if (!BlockGasometer.AcceptsPipeOn(face)) continue;

                var position = Pos.AddCopy(face);
                if (Api.World.BlockAccessor.GetBlock(position) is not BlockPipe pipe
                    || !((INetworkConnector)pipe).HasConnectorAt(Api.World.BlockAccessor, position, face.Opposite)) continue;

                var port = service.FindPort(position);
                var medium = port?.Inspect();
                // Liquid lines and faces without a port are ignored.
                if (port == null || medium == null || medium.Phase != PipeMediumPhase.Gas) continue;

                // At exactly HoldPressure neither branch runs, so gas flows neither way.
                if (medium.Pressure > properties.HoldPressure && !string.IsNullOrEmpty(medium.MediumCode))
                {
                    double pulled = Intake(port, medium.MediumCode, medium.TemperatureCelsius, properties, litres);
                    // Whatever intake took is charged against the same budget that venting and
                    // delivery use.
                    litres -= Math.Abs(pulled);
                    if (pulled > 0) changed = true;

                    // Venting uses what is left after intake and acts only once the holder is
                    // full. For example, capacity 1000, volume 990 and budget 50 take 10 in, then
                    // vent 40.
                    double relieved = Vent(port, medium.MediumCode, properties, litres);
                    if (relieved > 0)
                    {
                        litres -= relieved;
                        vented += relieved;
                        changed = true;
                    }
                }
                else if (medium.Pressure < properties.HoldPressure && !state.IsEmpty)
                {
                    double supplied = Deliver(port, properties, litres);
                    if (supplied > 0)
                    {
                        litres -= supplied;
                        changed = true;
                    }
                }
            }

            // Holds only this tick's vented total and is overwritten every tick.
            state.VentedLitres = vented;
            UpdateVenting(vented > 0);

            // Syncs on any accepted or delivered change, or once fill drifts by the threshold.
            if (changed || Math.Abs(FillLevel - syncedFill) >= FillSyncThreshold) Sync();
        }

        /// <summary>Gas leaving the pipe into the holder.</summary>
        private double Intake(IPipePort port, string mediumCode, double temperatureCelsius,
                              GasometerProperties properties, double budget)
        {
            if (!state.Accepts(mediumCode)) return 0;

            // Clamped so a holder stored over capacity reads as no space rather than negative.
            double space = Math.Max(0, properties.CapacityLitres - state.VolumeLitres);
            double litres = Math.Min(budget, space);
            if (litres <= 0) return 0;

            var taken = port.TryConsume(mediumCode, litres);
            if (taken.TransferredLitres <= 0) return 0;

            // Returns what Store accepted, not what the pipe gave up.
            return state.Store(mediumCode, taken.TransferredLitres, temperatureCelsius, properties.CapacityLitres);
        }

        /// <summary>
        /// A full holder is a dead end for a higher-pressure line: the surplus is taken out of the
        /// pipe and vented as lost mass, never sent back into the network.
        /// </summary>
        private double Vent(IPipePort port, string mediumCode, GasometerProperties properties, double budget)
        {
            if (budget <= 0) return 0;
            // Small tolerance, so a holder within 1e-4 litres of capacity counts as full.
            if (state.VolumeLitres < properties.CapacityLitres - 1e-4) return 0;  // room, so it belongs inside
            if (!state.Accepts(mediumCode)) return 0;                             // holding something else

            var fed = port.TryConsume(mediumCode, budget);
            // A negative transfer is reported as nothing vented.
            return Math.Max(0, fed.TransferredLitres);
        }

        /// <summary>Gas leaving the holder into the pipe.</summary>
        private double Deliver(IPipePort port, GasometerProperties properties, double budget)
        {
            string code = state.MediumCode;
            if (code == null) return 0;

            double litres = Math.Min(budget, state.VolumeLitres);
            if (litres <= 0) return 0;

            // Gas leaves at the holder's own temperature and HoldPressure.
            var given = port.TryProduce(code, PipeMediumPhase.Gas, litres,
                state.TemperatureCelsius, properties.HoldPressure, properties.HoldPressure);
            if (given.TransferredLitres <= 0) return 0;

            // Only what the port actually took is drawn from the holder.
            state.Draw(given.TransferredLitres);
            return given.TransferredLitres;
        }

        private void UpdateVenting(bool isVenting)
        {
            // Unchanged, so no redundant sync.
            if (venting == isVenting) return;
            venting = isVenting;
            MarkDirty(true);
        }

        private void Sync()
        {
            syncedFill = FillLevel;
            MarkDirty(true);
        }

        /// <summary>One effect per tick while venting, over the bell crown.</summary>
        private void OnClientVentTick(float dt)
        {
            if (!venting) return;

            var particles = new SimpleParticleProperties(
                2, 4, ColorUtil.ToRgba(96, 210, 220, 230), new Vec3d(), new Vec3d(),
                new Vec3f(-0.1f, 0.35f, -0.1f), new Vec3f(0.1f, 0.7f, 0.1f),
                0.8f, 0f, 0.1f, 0.2f);

            // The crown rises with fill. For example, FillLevel 0.5 places the particles at crown
            // height plus half the bell travel.
            double top = Pos.Y + BlockGasometer.BellCrownHeightBlocks + FillLevel * BlockGasometer.BellTravelBlocks;   // bell crown
            particles.MinPos.Set(Pos.X + 0.15, top, Pos.Z + 0.15);
            particles.AddPos.Set(0.7, 0.05, 0.7);
            Api.World.SpawnParticles(particles);
        }

        public override void OnReceivedServerPacket(int packetid, byte[] data)
        {
            base.OnReceivedServerPacket(packetid, data);
            // The bell follows the freshly synced fill.
            renderer?.Update();
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            renderer?.Update();

            if (Api is ICoreClientAPI capi)
            {
                // The mesh is built once and cached. If the shape is missing it stays null, so the
                // build and its warning repeat on each tesselation.
                if (waterMesh == null) waterMesh = BuildWaterMesh(capi, tessThreadTesselator);
                if (waterMesh != null) mesher.AddMeshData(waterMesh);
            }

            return base.OnTesselation(mesher, tessThreadTesselator);
        }

        /// <summary>The water body in the tank, drawn in the transparent pass.</summary>
        private MeshData BuildWaterMesh(ICoreClientAPI capi, ITesselatorAPI tesselator)
        {
            var shape = Shape.TryGet(capi, new AssetLocation(WaterShapePath));
            if (shape == null)
            {
                capi.Logger.Warning("[IndustrialStory] Gasometer water shape '{0}' is missing; the tank will render dry.", WaterShapePath);
                return null;
            }

            tesselator.TesselateShape(Block, shape, out MeshData mesh);

            // Four vertices per quad. The mesh gets one render-pass entry per quad, all set to
            // transparent.
            int quads = mesh.VerticesCount / 4;
            mesh.RenderPassesAndExtraBits = new short[quads];
            for (int i = 0; i < quads; i++)
                mesh.RenderPassesAndExtraBits[i] = (short)EnumChunkRenderPass.Transparent;
            mesh.RenderPassCount = quads;
            return mesh;
        }
    }
}
