/*
 * Pipe block entity on the generic network node: it keeps the pipe state its network sends,
 * serializes it through PipeNetworkStateSerializer and writes the set of open faces into the
 * synced tree. The client reads both back from the tree, shows medium, volume, pressure and flow
 * in the block info, and runs a half-second tick that draws leak effects at every open face while
 * the pipe holds anything.
 */
using System.Linq;
using System.Text;
using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.Model;
using IndustrialStory.PipeNetwork.Serialization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace IndustrialStory.PipeNetwork.BlockEntities
{
    /// <summary>Network medium and open ends.</summary>
    public class BlockEntityPipe : BlockEntityNetworkNode
    {
        /// <summary>
        /// One character per open face, the first letter of its face code, so open north and east
        /// faces are stored as "ne"; empty means no open ends.
        /// </summary>
        private string openFaceCodes = "";

        /// <summary>Client tick for the leak particles and sound at open ends.</summary>
        private long clientEffectsTickId;

        public override string NetworkType { get; set; } = "industrialstory-pipe";

        /// <summary>This node's current transfer state, as last sent by its network or read from the synced tree.</summary>
        public PipeNetworkState NetworkState => _networkState as PipeNetworkState;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // Leak effects exist only on the client, so the server never registers this tick and
            // its id stays 0.
            if (api.Side == EnumAppSide.Client)
                clientEffectsTickId = RegisterGameTickListener(OnClientEffectsTick, 500);
        }

        /// <summary>
        /// Only a PipeNetworkState whose IsMeaningful is true counts; null or any other type gives
        /// false.
        /// </summary>
        protected override bool IsNetworkStateMeaningful(object state) =>
            state is PipeNetworkState pipeState && pipeState.IsMeaningful;

        protected override object DeserializeNetworkState(ITreeAttribute tree) =>
            PipeNetworkStateSerializer.Read(tree);

        protected override void SerializeNetworkState(ITreeAttribute tree, object state) =>
            PipeNetworkStateSerializer.Write(tree, state as PipeNetworkState);

        /// <summary>Sync the shape's texture swap on server-driven medium changes.</summary>
        public override void OnNetworkUpdate(object state)
        {
            // The base receives a Clone of the incoming state rather than the sender's instance; a
            // null or non-pipe state passes null on.
            base.OnNetworkUpdate((state as PipeNetworkState)?.Clone());
            MarkDirty();
        }

        public override void OnOpenConnectorsChanged(BlockFacing[] openFaces)
        {
            // The new string is compared with the stored one, so only a real change calls
            // MarkDirty(true). The same faces in a different order also count as a change.
            string openFaceCodes = string.Concat(openFaces.Select(face => face.Code[0]));
            if (openFaceCodes == this.openFaceCodes) return;
            this.openFaceCodes = openFaceCodes;
            MarkDirty(true);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("industrialPipeOpenFaces", openFaceCodes);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            openFaceCodes = tree.GetString("industrialPipeOpenFaces", "");
            // The state just read from the tree becomes the live state at once, so block info and
            // effects use it without waiting for a network update.
            AdoptSyncedNetworkState();
        }

        /// <summary>Makes the state read from the tree the live state.</summary>
        public void AdoptSyncedNetworkState() => _networkState = _savedNetworkState;

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            var state = NetworkState;
            // A node with no state yet shows the empty line and nothing else.
            if (state == null)
            {
                dsc.AppendLine(Lang.Get("industrialstory:pipe-info-empty"));
                return;
            }

            string mediumName;
            if (string.IsNullOrEmpty(state.MediumCode))
            {
                mediumName = Lang.Get("industrialstory:pipe-medium-empty");
            }
            else if (GasSystem.Registry.TryGet(state.MediumCode, out var definition)
                     && definition.HandbookItem != null)
            {
                mediumName = new ItemStack(definition.HandbookItem).GetName();
            }
            else
            {
                // Without a handbook item the name comes from a language key built from the code,
                // with ':' replaced by '-', so "game:steam" looks up
                // "industrialstory:pipe-medium-game-steam".
                mediumName = Lang.Get("industrialstory:pipe-medium-" + state.MediumCode.Replace(':', '-'));
            }

            dsc.AppendLine(Lang.Get("industrialstory:pipe-info-medium", mediumName));
            dsc.AppendLine(Lang.Get("industrialstory:pipe-info-volume", state.VolumeLitres, state.CapacityLitres));
            dsc.AppendLine(Lang.Get("industrialstory:pipe-info-pressure",
                state.Pressure));

            // Stored as litres per second of real time; displayed per game hour, converted with the
            // calendar read live.
            var calendar = Api.World.Calendar;
            // The flow is converted with the calendar's current speed values, so the displayed
            // per-game-hour figure follows changes to the speed of time, while the stored
            // per-second rate stays unchanged.
            double flowPerGameHour = PipeNetworkMath.LitresPerGameHourFromSecondRate(
                state.VolumetricFlowLitresPerSecond, calendar.SpeedOfTime, calendar.CalendarSpeedMul);
            dsc.AppendLine(Lang.Get("industrialstory:pipe-info-flow",
                flowPerGameHour, state.MaxVolumetricFlowLitresPerGameHour));

            // The leak line appears only when the state reports at least one opening.
            if (state.OpeningsCount > 0)
                dsc.AppendLine(Lang.Get("industrialstory:pipe-info-leaking", state.OpeningsCount));
        }

        /// <summary>Stop the effect tick.</summary>
        public override void OnBlockRemoved()
        {
            // Only the client registered this tick; on the server the id is 0 and nothing is
            // unregistered.
            if (clientEffectsTickId != 0)
            {
                UnregisterGameTickListener(clientEffectsTickId);
                clientEffectsTickId = 0;
            }
            base.OnBlockRemoved();
        }

        /// <summary>
        /// Particles at each open end while the pipe holds anything, plus an occasional hiss or
        /// splash. The effects are client-local and decay on their own.
        /// </summary>
        private void OnClientEffectsTick(float dt)
        {
            var state = NetworkState;
            // Effects need a state, some volume and at least one open face; a drained pipe with
            // open ends stays silent.
            if (state == null || state.VolumeLitres <= 0 || openFaceCodes.Length == 0) return;

            foreach (char code in openFaceCodes)
            {
                // Each stored letter is turned back into a face; a letter that matches no face is
                // skipped.
                var face = BlockNetworkModSystem.SideToFace(code.ToString());
                if (face == null) continue;

                var outward = new Vec3f(face.Normali.X, face.Normali.Y, face.Normali.Z);
                int colour = state.IsLiquid
                    ? ColorUtil.ToRgba(160, 100, 150, 240)
                    : ColorUtil.ToRgba(96, 210, 220, 230);
                var particles = new SimpleParticleProperties(
                    1, 2, colour,
                    new Vec3d(), new Vec3d(),
                    outward * 0.15f, outward * 0.35f,
                    0.6f, 0f, 0.08f, 0.16f);
                // Particles start 0.45 of a block out from the centre along the face normal, just
                // inside that face, and move outward at 0.15 to 0.35.
                particles.MinPos.Set(
                    Pos.X + 0.5 + face.Normali.X * 0.45,
                    Pos.Y + 0.5 + face.Normali.Y * 0.45,
                    Pos.Z + 0.5 + face.Normali.Z * 0.45);
                Api.World.SpawnParticles(particles);
            }

            // At a 12% chance on each 500 ms tick, the sound plays on average about once every
            // four seconds per leaking pipe.
            if (Api.World.Rand.NextDouble() < 0.12)
            {
                string sound = state.IsLiquid
                    ? "sounds/environment/largesplash"
                    : "sounds/effect/extinguish";
                Api.World.PlaySoundAt(new AssetLocation(sound), Pos,
                    0.25, null, true, 32f);
            }
        }
    }
}
