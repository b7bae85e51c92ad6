using System;
using System.Collections.Generic;
using System.Text;
using IndustrialStory.PipeNetwork.Blocks;
using IndustrialStory.PipeNetwork.Contracts;
using IndustrialStory.PipeNetwork.Model;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.BlockEntities
{
    /// <summary>
    /// Fuel buffer and burn state of a gas lamp. The server refuels the buffer from the pipes that
    /// feed the lamp, burns it down each tick and swaps between the lit and unlit block.
    /// </summary>
    public class BlockEntityGasLamp : BlockEntity, IGasConsumer
    {
        /// <summary>
        /// Prefix for every key this entity writes to the tree, so they do not collide with keys
        /// written by the base block entity.
        /// </summary>
        private const string Prefix = "industrialstoryGasLamp";
        private const int SchemaVersion = 1;

        private string fuelCode;
        private double bufferLitres;
        private bool lit;
        private long serverTickId;

        public double BufferLitres => bufferLitres;
        public string FuelCode => fuelCode;
        public bool Lit => lit;
        public double CapacityLitres => Properties.BufferLitres;

        private GasLampProperties Properties =>
            (Block as BlockGasLamp)?.LampProperties ?? GasLampProperties.Invalid;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side == EnumAppSide.Server)
                serverTickId = RegisterGameTickListener(UpdateBurn, 1000);
        }

        public override void OnBlockRemoved()
        {
            if (serverTickId != 0) UnregisterGameTickListener(serverTickId);
            serverTickId = 0;
            base.OnBlockRemoved();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt(Prefix + "Version", SchemaVersion);
            tree.SetString(Prefix + "Fuel", fuelCode ?? "");
            tree.SetDouble(Prefix + "BufferLitres", bufferLitres);
            tree.SetBool(Prefix + "Lit", lit);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            // A tree written under another schema version is ignored. Fuel, buffer and lit state
            // then keep what they already held, which on a new entity is no fuel, an empty buffer
            // and unlit.
            if (tree.GetInt(Prefix + "Version") != SchemaVersion) return;

            var fuel = tree.GetString(Prefix + "Fuel", "");
            // ToTreeAttributes writes an empty string for "no fuel". It is mapped back to null
            // because the refuel checks test fuelCode against null.
            fuelCode = string.IsNullOrEmpty(fuel) ? null : fuel;
            // A negative stored buffer is read as empty.
            bufferLitres = Math.Max(0, tree.GetDouble(Prefix + "BufferLitres", 0));
            lit = tree.GetBool(Prefix + "Lit");
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            dsc.AppendLine(Lang.Get(lit ? "industrialstory:gaslamp-info-lit" : "industrialstory:gaslamp-info-unlit"));
            dsc.AppendLine(Lang.Get("industrialstory:gaslamp-info-buffer",
                bufferLitres, Properties.BufferLitres, ResolveFuelName()));
        }

        private string ResolveFuelName()
        {
            if (string.IsNullOrEmpty(fuelCode)) return Lang.Get("industrialstory:gaslamp-fuel-none");
            if (!GasSystem.Registry.TryGet(fuelCode, out var definition) || definition.HandbookItem == null)
                return fuelCode;
            return new ItemStack(definition.HandbookItem).GetName();
        }

        /// <summary>
        /// Server tick: refuels the buffer through <c>TryConsume</c>, burns what this tick takes
        /// and lights or extinguishes the lamp accordingly.
        /// </summary>
        public void UpdateBurn(float dt)
        {
            var properties = Properties;
            // With no buffer capacity there is nothing to fill or burn. Returning here also leaves
            // the lit state as it was.
            if (properties.BufferLitres <= 0) return;

            var service = PipeNetworkSystem.Service;
            if (service == null) return;

            // How much gas this lamp would burn over this tick.
            double demand = PipeNetworkMath.LitresPerSecondFromGameHourRate(
                properties.BurnLitresPerGameHour, Api.World.Calendar.SpeedOfTime,
                Api.World.Calendar.CalendarSpeedMul) * Math.Max(0, dt);

            // Refuel runs before the burn, so gas pulled this tick is available to this tick's
            // burn. A lamp with an empty buffer can still stay lit while its pipe supplies it.
            Refuel(service, properties, demand);

            // Burns at most what the buffer holds. For example, demand 0.5 with buffer 0.2 burns
            // 0.2, and the lamp still counts as lit this tick.
            double burned = Math.Min(demand, bufferLitres);
            bufferLitres -= burned;
            // Tiny remainders snap to zero, and the fuel is cleared with them. Only then will
            // TryRefuelFrom accept a different gas.
            if (bufferLitres <= 1e-4) { bufferLitres = 0; fuelCode = null; }

            // A dt of zero gives zero demand, so nothing burns and the lamp goes unlit.
            SetLit(burned > 0);
        }

        private void Refuel(IPipeNetworkService service, GasLampProperties properties, double demand)
        {
            // Already full within tolerance, so no pipe lookups are needed.
            if (properties.BufferLitres - bufferLitres <= 1e-4) return;

            foreach (var feedPos in FeedPositions(Block as BlockGasLamp))
            {
                // Only the first feed that supplies anything is used each tick.
                if (TryRefuelFrom(service, properties, demand, feedPos)) return;
            }
        }

        /// <summary>
        /// Where this lamp gets gas from, in the order the caller tries them: pipes on its intake
        /// faces (below it by default) that connect back to it and that the lamp accepts, then the
        /// mouth of a tunnel feeding it.
        /// </summary>
        private IEnumerable<BlockPos> FeedPositions(BlockGasLamp lamp)
        {
            var accessor = Api.World.BlockAccessor;

            // Without a BlockGasLamp, the lamp falls back to the face below and accepts any pipe
            // there.
            foreach (var face in lamp?.IntakeFaces ?? new[] { BlockFacing.DOWN })
            {
                var position = Pos.AddCopy(face);
                if (accessor.GetBlock(position) is BlockPipe pipe
                    && pipe.HasConnectorAt(face.Opposite)
                    && (lamp?.AcceptsFrom(pipe, face) ?? true))
                {
                    yield return position;
                }
            }

            if (PipeTunnel.TryGetLampFeed(accessor, Pos, out var mouth))
                yield return mouth;
        }

        private bool TryRefuelFrom(IPipeNetworkService service, GasLampProperties properties, double demand, BlockPos feedPos)
        {
            var need = properties.BufferLitres - bufferLitres;

            var port = service.FindPort(feedPos);
            var medium = port?.Inspect();
            if (port == null || medium?.MediumCode == null) return false;
            if (medium.Phase != PipeMediumPhase.Gas) return false;                      // no liquid fuel yet
            if (!properties.Burns(medium.MediumCode)) return false;                     // not fuel for this lamp — leave it
            if (fuelCode != null && !string.Equals(fuelCode, medium.MediumCode, StringComparison.OrdinalIgnoreCase)) return false; // don't dilute what's already here

            // Pull what the buffer is missing and what the burn will take, through the model: the
            // drain is conservative and never goes negative, so asking for more than is there is
            // how this pulls to empty.
            var pulled = port.TryConsume(medium.MediumCode, Math.Max(need, demand));
            // Nothing moved from this feed, so the caller tries the next one.
            if (pulled.TransferredLitres <= 0) return false;

            // The request can exceed the free space, because it is the larger of need and demand.
            // For example, capacity 10, buffer 9.8 and demand 0.5 ask for 0.5, and the buffer is
            // capped at 10.
            bufferLitres = Math.Min(properties.BufferLitres, bufferLitres + pulled.TransferredLitres);
            fuelCode = medium.MediumCode;
            MarkDirty(true);
            return true;
        }

        private void SetLit(bool shouldBeLit)
        {
            // The lamp already matches in both field and block. MarkDirty without redraw still
            // saves the changed buffer.
            if (lit == shouldBeLit && (Block as BlockGasLamp)?.IsLit == shouldBeLit)
            {
                MarkDirty();
                return;
            }

            lit = shouldBeLit;

            // The block is swapped only when the block's own lit flag disagrees and WithState
            // yields a different block.
            if (Block is BlockGasLamp current && current.IsLit != shouldBeLit
                && current.WithState(Api.World, shouldBeLit) is { } swapped
                && swapped.BlockId != Block.BlockId)
            {
                // Lit and unlit are different block ids; exchanging the block keeps the
                // position and this block entity.
                Api.World.BlockAccessor.ExchangeBlock(swapped.BlockId, Pos);
                // Later reads of Properties and IsLit must see the new variant.
                Block = swapped;
            }

            MarkDirty(true);
        }
    }
}
