/*
 * Runs a multiblock furnace that is heated by three fuel piles in front of it and passes that heat
 * to nine hearth heaps behind them. Initialize works out every position once, rotated to the
 * block's facing; the other methods use those positions and it must run before any tick does. On
 * the server, a one-second tick burns nearby creatures while the furnace is heated. Every third
 * tick reads the fuel, checks the structure, forms the hearth when the structure is complete,
 * sends elapsed heat hours to the heaps, wears the bricks and drives the fuel piles. Players tap
 * molten metal through two side taps into a sink below. On the client, the furnace draws flames,
 * smoke and a molten renderer from the synced heat flag.
 */
using System;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common.Collectible.Block;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    public class BlockEntityReverberatoryFurnace : BlockEntity
    {
        /// <summary>
        /// A single static template shared by every furnace. Its position, quantity and velocity
        /// are written again before each spawn, so no value carries over between calls that depends
        /// on it.
        /// </summary>
        private static AdvancedParticleProperties smokeParticles = new AdvancedParticleProperties()
        {
            HsvaColor = new NatFloat[]
            {
                NatFloat.createUniform(0, 0),
                NatFloat.createUniform(0, 0),
                NatFloat.createUniform(40, 30),
                NatFloat.createUniform(220, 50)
            },
            OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -16),
            GravityEffect = NatFloat.createUniform(0, 0),
            Velocity = new NatFloat[]
            {
                NatFloat.createUniform(0, 0.05f),
                NatFloat.createUniform(0.2f, 0.3f),
                NatFloat.createUniform(0, 0.05f)
            },
            Size = NatFloat.createUniform(0.3f, 0.05f),
            Quantity = NatFloat.createUniform(0.25f, 0),
            SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 1.5f),
            LifeLength = NatFloat.createUniform(4.5f, 0),
            ParticleModel = EnumParticleModel.Quad,
            SelfPropelled = true
        };

        /// <summary>
        /// Loaded from the block's attributes and rotated in Initialize. A furnace counts as
        /// complete when InCompleteBlockCount reports zero blocks.
        /// </summary>
        private MultiblockStructure structure;
        /// <summary>
        /// Set only after a player interaction finds missing parts, so those highlights can be
        /// cleared later.
        /// </summary>
        private MultiblockStructure highlightedStructure;
        /// <summary>
        /// Computed on the server and reaches the client through the tree attributes. The client
        /// gates particles on its smoothed copy.
        /// </summary>
        private bool receivesHeat = false;
        private float receivesHeatSmooth = 0f;
        /// <summary>
        /// Calendar hours at the last heat update. The gap between this and now is the heat to hand
        /// out.
        /// </summary>
        public double TotalHoursLastUpdate;
        /// <summary>
        /// Counts heated hours. Once it reaches FurnaceWearHours, it resets to zero and the bricks
        /// get one wear roll.
        /// </summary>
        public double TotalHoursHeatReceived;
        public bool StructureComplete;
        public bool HearthFormed;
        public bool TapsFormed;
        /// <summary>
        /// Counts one-second ticks so that every third one runs the slower update.
        /// </summary>
        private int tickCounter = 0;
        /// <summary>
        /// Set while the furnace is heated but incomplete, so the clock restarts when the structure
        /// is finished. It is not saved.
        /// </summary>
        private bool wasNotProcessing;

        /// <summary>
        /// 24 * 7 = 168 heated in-game hours between wear rolls.
        /// </summary>
        public const int FurnaceWearHours = 24*7;

        /// <summary>
        /// Extra hours added once per burn to the heat given to the hearth. The wear counter does
        /// not get them.
        /// </summary>
        public const float FireSpreadAllowanceHours = 0.05f;
        /// <summary>
        /// Cleared whenever heat stops, so each new burn gets the allowance once. Saved with the
        /// block.
        /// </summary>
        private bool fireSpreadAllowanceApplied;
        // The three fuel-pile positions in front of the furnace block
        private BlockPos[] fuelPositions;

        /// <summary>
        /// A 3x3 grid one block above the base, 3 to 5 blocks out along the same axis as the fuel.
        /// Its order sets the order in which heaps are tapped.
        /// </summary>
        private BlockPos[] hearthPositions;
        /// <summary>
        /// Index 0 is the left tap at x = -2 and index 1 is the right tap at x = +2. GetTapTarget
        /// relies on this order.
        /// </summary>
        private BlockPos[] tapPositions;
        private BlockPos smokePos;
        // Client flame positions over the hearth tiles, plus the tile before and the tile behind them
        private BlockPos[] hearthJetPositions;
        /// <summary>
        /// Unit step from the block toward the fuel row, on the X or Z axis. The hearth flames are
        /// pushed along it.
        /// </summary>
        private float flowDx, flowDz;

        public BlockPos[] HearthPositions => hearthPositions;

        /// <summary>
        /// Client only. It is created in Initialize and disposed on removal or unload.
        /// </summary>
        ReverbMoltenRenderer moltenRenderer;

        /// <summary>
        /// Temperature given to the sink with every pour.
        /// </summary>
        const float TapTemperature = 1100f;
        

        /// <summary>
        /// Both sides compute every position the same way. Each offset is given in the north-facing
        /// frame and rotated by GetRotatedPos.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            // Needs the block type to define multiblockStructure. The structure is then rotated to
            // the same facing as the offsets below.
            structure = Block.Attributes["multiblockStructure"].AsObject<MultiblockStructure>();
            structure.InitForUse(GetRotationY());

            // One row of three, directly in front of the block
            fuelPositions = new BlockPos[3];
            // dx runs from -1 to 1 and maps to indices 0 to 2. The client uses these indices as
            // flame columns 0 to 2.
            for (int dx = -1; dx <= 1; dx++)
            {
                fuelPositions[dx + 1] = GetRotatedPos(dx, 0, -1);
            }

            hearthPositions = new BlockPos[3 * 3];
            int counter = 0;
            // dz is the outer loop, so indices 0 to 2 are the farthest row (dz = -5) and indices 6
            // to 8 are the nearest (dz = -3). Tapping drains heaps in this order.
            for (int dz = -5; dz <= -3; dz++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    hearthPositions[counter++] = GetRotatedPos(dx, 1, dz);
                }
            }

            smokePos = GetRotatedPos(0, 6, -7);

            // The taps sit at base level, one below the hearth, flanking its middle row at dz =
            // -4.
            tapPositions = new BlockPos[2]
            {
                GetRotatedPos(-2, 0, -4),
                GetRotatedPos(2, 0, -4)
            };

            // The tile before the hearth, the hearth tiles and the tile behind them
            hearthJetPositions = new BlockPos[3 * 3 + 2];
            // Gives 11 entries: index 0 is the tile before the hearth, indices 1 to 9 are a copy
            // of the hearth tiles, and index 10 is the tile behind them.
            hearthJetPositions[0] = GetRotatedPos(0, 1, -2);
            Array.Copy(hearthPositions, 0, hearthJetPositions, 1, 9);
            hearthJetPositions[10] = GetRotatedPos(0, 1, -6);

            // Facing west (90), the offset (0,0,-1) becomes Pos + (-1,0,0). That gives flowDx = -1
            // and flowDz = 0.
            BlockPos frontward = GetRotatedPos(0, 0, -1);
            flowDx = frontward.X - Pos.X;
            flowDz = frontward.Z - Pos.Z;

            // Each side registers only its own tick. The client draws visuals and the server runs
            // all world logic.
            if (api.Side == EnumAppSide.Client)
            {
                RegisterGameTickListener(OnClientTick50ms, 50);
                var capi = api as ICoreClientAPI;

                moltenRenderer = new ReverbMoltenRenderer(this, capi);
                capi.Event.RegisterRenderer(moltenRenderer, EnumRenderStage.Opaque, "reverbmolten");
            }
            else
            {
                RegisterGameTickListener(OnServerTick1s, 1000);
            }
        }

        /// <summary>
        /// Turns the side variant into degrees. A missing variant or any unlisted value counts as
        /// north (0).
        /// </summary>
        int GetRotationY()
        {
            string side = Block.Variant["side"] ?? "north";
            return side switch
            {
                "east" => 270,
                "south" => 180,
                "west" => 90,
                _ => 0,
            };
        }
        /// <summary>
        /// Rotates a north-frame offset around the Y axis and adds it to Pos as a new position.
        /// Facing east (270), the offset (-2,0,-4) becomes Pos + (4,0,-2).
        /// </summary>
        BlockPos GetRotatedPos(int x, int y, int z)
        {
            return GetRotationY() switch
            {
                90 => Pos.AddCopy(z, y, -x),
                180 => Pos.AddCopy(-x, y, -z),
                270 => Pos.AddCopy(-z, y, x),
                _ => Pos.AddCopy(x, y, z)
            };
        }

        private void OnClientTick50ms(float dt)
        {
            // dt is in seconds. Heating adds dt/10 per tick, so reaching 1 takes about 10 seconds.
            // Cooling removes dt/3, so particles stop about 3 seconds after heat ends.
            receivesHeatSmooth = GameMath.Clamp(receivesHeatSmooth + (receivesHeat ? (dt / 10) : (-dt / 3)), 0, 1);
            if (receivesHeatSmooth == 0f) return;

            Random rand = Api.World.Rand;

            // Repeats the whole burst once per fire particle type, each time with a freshly drawn
            // type.
            for (int i = 0; i < Entity.FireParticleProps.Length; i++)
            {
                // Next(Length + 1) can return Length, which is clamped to the last type, so the
                // last type comes up twice as often. With 3 types, the draws 0,1,2,3 give types
                // 0,1,2,2.
                int fireType = Math.Min(Entity.FireParticleProps.Length - 1, rand.Next(Entity.FireParticleProps.Length + 1));

                // One flame column per fuel tile plus a smoke stack
                for (int column = 0; column < 4; column++)
                {
                    AdvancedParticleProperties particles;

                    // Columns 0 to 2 are flames over the three fuel tiles. Column 3 is smoke
                    // rising from the stack position.
                    if (column == 3)
                    {
                        BlockPos sp = smokePos;

                        particles = smokeParticles;
                        particles.Quantity.avg = 0.2f;

                        particles.basePos.Set(sp.X + 0.5, sp.InternalY + 0.25, sp.Z + 0.5);

                        // Upward speed is 0.6 to 1.2, with a sideways drift of up to ±0.125.
                        particles.Velocity[1].avg = (float)(0.3 + 0.3 * rand.NextDouble()) * 2;
                        particles.PosOffset[1].var = 0.2f;
                        particles.Velocity[0].avg = (float)(rand.NextDouble() - 0.5) / 4;
                        particles.Velocity[2].avg = (float)(rand.NextDouble() - 0.5) / 4;
                    }
                    else
                    {
                        BlockPos fp = fuelPositions[column];

                        particles = Entity.FireParticleProps[fireType];
                        // Quantity depends on the fire type. Type 0 gives sqrt(0.25)/6 ≈ 0.083,
                        // type 1 gives sqrt(2.5)/6 ≈ 0.26, and any other type gives sqrt(0.3)/6 ≈
                        // 0.091.
                        particles.Quantity.avg = GameMath.Sqrt(0.5f * (fireType == 0 ? 0.5f : (fireType == 1 ? 5 : 0.6f))) / 6;

                        particles.basePos.Set(fp.X + 0.5, fp.InternalY + 0.5, fp.Z + 0.5);

                        // Flames rise at 0.5 to 1.0, with a sideways drift of up to ±0.25.
                        particles.Velocity[1].avg = (float)(0.5 + 0.5 * rand.NextDouble());
                        particles.PosOffset[1].var = 0.5f;
                        particles.Velocity[0].avg = (float)(rand.NextDouble() - 0.5) / 2;
                        particles.Velocity[2].avg = (float)(rand.NextDouble() - 0.5) / 2;
                    }

                    // Spreads both kinds of particle over almost a whole block horizontally.
                    particles.PosOffset[0].var = 0.49f;
                    particles.PosOffset[2].var = 0.49f;

                    Api.World.SpawnParticles(particles);
                }

                // A sideways flame strip over the hearth, blown along the flow direction
                for (int j = 0; j < hearthJetPositions.Length; j++)
                {
                    AdvancedParticleProperties particles = Entity.FireParticleProps[fireType];
                    BlockPos jp = hearthJetPositions[j];

                    // Jet speed is 1.2 to 2.0 along the flow axis.
                    float speed = 1.2f + (float)rand.NextDouble() * 0.8f;

                    particles.Quantity.avg = 0.12f;
                    particles.basePos.Set(jp.X + 0.5, jp.InternalY + 0.25, jp.Z + 0.5);

                    // Facing north, flowDx = 0 and flowDz = -1. X then gets only the ±0.125
                    // jitter, and Z gets -1.2 to -2.0 plus jitter.
                    particles.Velocity[0].avg = flowDx * speed + (float)(rand.NextDouble() - 0.5) / 4;
                    // A slight lift of 0.15 to 0.3, so the jets stay low over the hearth.
                    particles.Velocity[1].avg = 0.15f + (float)rand.NextDouble() * 0.15f;
                    particles.Velocity[2].avg = flowDz * speed + (float)(rand.NextDouble() - 0.5) / 4;

                    particles.PosOffset[0].var = 0.4f;
                    particles.PosOffset[1].var = 0.2f;
                    particles.PosOffset[2].var = 0.4f;

                    Api.World.SpawnParticles(particles);
                }
            }
        }

        private void OnServerTick1s(float dt)
        {
            if (receivesHeat)
            {
                // Centre of the middle fuel tile.
                Vec3d pos = fuelPositions[1].ToVec3d().Add(0.5, 0.5, 0.5);
                // Finds living agents within 1.75 blocks horizontally and 2 blocks vertically of
                // that point.
                Entity[] entities = Api.World.GetEntitiesAround(pos, 1.75F, 2F, (e) => e.Alive && e is EntityAgent);

                for (int i = 0; i < entities.Length; i++)
                {
                    // Each of them takes 4 tier-1 fire damage per one-second tick.
                    entities[i].ReceiveDamage(new DamageSource()
                    {
                        DamageTier = 1,
                        SourcePos = pos,
                        SourceBlock = Block,
                        Type = EnumDamageType.Fire
                    }, 4f);
                }
            }

            // Pre-increment, so the slower update runs on ticks 3, 6, 9 and so on.
            if (++tickCounter % 3 == 0) OnServerTick3s();
        }

        private void OnServerTick3s()
        {
            double totalHours = Api.World.Calendar.TotalHours;
            // Starts at MaxValue and keeps the minimum over the three piles. A pile that is
            // missing or not burning adds 0, so heat flows only when all three are burning.
            float burningHoursLeft = float.MaxValue;

            foreach (BlockPos fuelPos in fuelPositions)
            {
                BlockEntity be = Api.World.BlockAccessor.GetBlockEntity(fuelPos);
                // If a fuel tile's chunk is not loaded, the whole update stops here and no fuel is
                // ticked. Piles checked earlier in the loop have already been switched to external
                // ticking.
                if (be == null && Api.World.BlockAccessor.GetChunkAtBlockPos(fuelPos) == null) return;

                float fuelHoursLeft = 0;

                // Hands the pile over to external ticking. TickFuel advances burning piles, and
                // OnBlockRemoved hands them back.
                if (be is IExternalTickable etick) etick.SetExternallyTicked();

                if (be is BlockEntityCoalPile cpile && cpile.IsBurning)
                {
                    fuelHoursLeft = cpile.GetHoursLeft(totalHours);
                }
                else if (be is BlockEntityGroundStorage groundStorage && groundStorage.IsBurning)
                {
                    fuelHoursLeft = groundStorage.GetHoursLeft(totalHours);
                }

                burningHoursLeft = Math.Min(burningHoursLeft, fuelHoursLeft);
            }

            bool markDirty = false;

            bool prevReceivesHeat = receivesHeat;
            bool prevStructureComplete = StructureComplete;

            // While cold, the clock follows the current time, so heat is counted from ignition and
            // not from the last burn.
            if(!receivesHeat)
                TotalHoursLastUpdate = totalHours;

            receivesHeat = burningHoursLeft > 0;

            // Lets the next burn get the fire-spread allowance again.
            if (!receivesHeat) fireSpreadAllowanceApplied = false;

            StructureComplete = structure.InCompleteBlockCount(Api.World, Pos) == 0;

            // The client only needs a sync when the heat or completeness flag changes. Heat
            // accounting below marks the block dirty on its own.
            if (prevReceivesHeat != receivesHeat || prevStructureComplete != StructureComplete) markDirty = true;
            
            if (StructureComplete)
            {
                // If either replacement block cannot be found, FormHearth leaves the flags false
                // and is tried again every three seconds.
                if (!HearthFormed || !TapsFormed) FormHearth();
            }

            if (receivesHeat)
            {
                // Heated but incomplete: the clock moves forward so no heat builds up, the fuel
                // still burns, and the wear check is skipped.
                if (!StructureComplete)
                {
                    wasNotProcessing = true;
                    TotalHoursLastUpdate = totalHours;
                    MarkDirty(false);
                    TickFuel();
                    return;
                }

                if (wasNotProcessing)
                {
                    wasNotProcessing = false;
                    TotalHoursLastUpdate = totalHours; // Furnace was incomplete, so no heat was received. Reset the clock!
                }

                // The calendar hours since the last update.
                double hoursPassed = totalHours - TotalHoursLastUpdate;
                // Limited to the fuel's remaining hours and never below zero. For example, 0.05
                // hours elapsed with 0.02 hours of fuel left gives 0.02.
                float actualHoursPassed = Math.Max(0f, GameMath.Min((float)hoursPassed, burningHoursLeft));
                // Wear counts the heat before the allowance is added.
                TotalHoursHeatReceived += actualHoursPassed;

                // Only the heat sent to the hearth gets the one-off allowance.
                actualHoursPassed = ApplyFireSpreadAllowance(actualHoursPassed, ref fireSpreadAllowanceApplied);
                UpdateHearth(actualHoursPassed);

                TotalHoursLastUpdate = totalHours;
                markDirty = true;
            }

            // Runs once per 168 heated hours, and it also runs when the furnace is cold.
            if (TotalHoursHeatReceived >= FurnaceWearHours)
            {
                TotalHoursHeatReceived = 0;

                // Damage some of the furnace each wear cycle, just like the blast furnace.
                structure.WalkMatchingBlocks(Api.World, this.Pos, (block, pos) => {
                    // Without the attribute, resistance is 1 and the block is never damaged,
                    // because NextDouble stays below 1. At 0.9, each wear cycle has about a 10%
                    // chance to damage it.
                    float heatResistance = block.Attributes?["heatResistance"].AsFloat(1) ?? 1;
                    if (Api.World.Rand.NextDouble() > heatResistance)
                    {
                        // Looks up the block's damaged state. A block that has no damaged variant
                        // stays as it is.
                        Block damagedBlock = Api.World.GetBlock(block.CodeWithVariant("state", "damaged"));
                        if (damagedBlock != null)
                        {
                            Api.World.BlockAccessor.SetBlock(damagedBlock.Id, pos);
                            // The furnace stops processing until the next three-second check
                            // counts the structure again.
                            StructureComplete = false;
                            markDirty = true;
                        }
                    }
                });
            }

            if (markDirty) MarkDirty(false);

            // Fuel is advanced after the heat is taken from it, keeping pace with the three-second
            // cycle.
            TickFuel();
        }

        // Adds the one-off allowance to the first heat event of a burn
        public static float ApplyFireSpreadAllowance(float actualHeatHours, ref bool applied)
        {
            // The flag is passed by reference, so the caller's field is updated. A first call with
            // 0.2 returns 0.25, and later calls return their input unchanged.
            if (applied) return actualHeatHours;

            applied = true;
            return actualHeatHours + FireSpreadAllowanceHours;
        }

        // Tick the burning fuel piles in front of the furnace.
        private void TickFuel()
        {
            // Advances each burning pile by 3 seconds to match the interval of OnServerTick3s. The
            // first type that matches wins.
            foreach (BlockPos fpos in fuelPositions)
            {
                BlockEntity fbe = Api.World.BlockAccessor.GetBlockEntity(fpos);

                if (fbe is BlockEntityCoalPile coalbe && coalbe.IsBurning)
                {
                    coalbe.OnExternalTick(3f);
                    continue;
                }
                if (fbe is BlockEntityGroundStorage gsbe && gsbe.IsBurning)
                {
                    gsbe.OnExternalTick(3f);
                    continue;
                }
            }
        }

        private void UpdateHearth(float hoursHeatReceived)
        {
            // Zero or negative heat does nothing.
            if (hoursHeatReceived <= 0) return;

            // Every heap gets the same hours. Tiles without a hearth heap entity are skipped.
            foreach (BlockPos hearthPos in hearthPositions)
            {
                BlockEntity be = Api.World.BlockAccessor.GetBlockEntity(hearthPos);
                if (be is BlockEntityHearthHeap hearthBe)
                {
                    hearthBe.ReceiveHeat(hoursHeatReceived);
                }
            }
        }

        public bool IsHearthPosition(BlockPos pos)
        {
            // Returns false before Initialize. Positions are compared by their coordinates.
            if (hearthPositions == null) return false;
            for (int i = 0; i < hearthPositions.Length; i++)
            {
                BlockPos hp = hearthPositions[i];
                if (hp.X == pos.X && hp.Y == pos.Y && hp.Z == pos.Z) return true;
            }
            return false;
        }

        public bool IsTapPosition(BlockPos pos)
        {
            // Like IsHearthPosition, but it checks the two tap positions.
            if (tapPositions == null) return false;
            for (int i = 0; i < tapPositions.Length; i++)
            {
                BlockPos tap = tapPositions[i];
                if (tap.X == pos.X && tap.Y == pos.Y && tap.Z == pos.Z) return true;
            }
            return false;
        }

        // The runner sits one block further out from the tap than the tap is from its
        // centre, and one block below it. A casting sand channel there is preferred.
        ILiquidMetalSink GetTapTarget(BlockPos tapPos)
        {
            // A tap that does not match tapPositions[0] is treated as the right tap. Callers
            // confirm it is a tap first.
            bool left = tapPos.X == tapPositions[0].X && tapPos.Z == tapPositions[0].Z;
            BlockPos centre = GetRotatedPos(left ? -1 : 1, 0, -4);

            // Facing north, the left tap is at Pos + (-2,0,-4) and its centre at Pos + (-1,0,-4).
            // The step outward is (-1,0,0), so the runner is at Pos + (-3,-1,-4).
            BlockPos runnerPos = tapPos.AddCopy(tapPos.X - centre.X, -1, tapPos.Z - centre.Z);
            BlockEntity runnerEntity = Api.World.BlockAccessor.GetBlockEntity(runnerPos);

            if (runnerEntity is BlockEntityCastingSand runner && runner.IsChannel) return runner;
            // Any other entity that implements ILiquidMetalSink is also accepted. Anything else
            // returns null.
            if (runnerEntity is ILiquidMetalSink accepting) return accepting;

            return null;
        }

        ItemStack MakeMetalStack(BlockEntityHearthHeap heap)
        {
            // A single bit of the heap's molten metal type, tagged with its byproducts spread by
            // ByproductContent.PerUnit over its molten units.
            ItemStack stack = new ItemStack(MetalResolve.BitItem(Api.World, heap.MoltenMetalType));
            ByproductContent.Write(stack, ByproductContent.PerUnit(heap.MoltenByproducts, heap.MoltenUnits));
            return stack;
        }

        /// <summary>
        /// Drains the hearth heaps in order through the given tap into the sink in front of it.
        /// </summary>
        public bool TryTapMoltenMetal(BlockPos tapPos, IPlayer byPlayer)
        {
            // Runs on both sides. The client does the checks and shows errors, and only the server
            // moves metal.
            if (!IsTapPosition(tapPos)) return false;

            BlockEntityHearthHeap metalsource = null;
            // Brings every heap's molten state up to date before HasTappableMetal is read.
            foreach (BlockPos pos in hearthPositions)
            {
                (Api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityHearthHeap)?.SynchronizeMoltenState();
            }

            // The first heap in hearth order with tappable metal is used only to test whether the
            // sink will take it.
            foreach (BlockPos pos in hearthPositions)
            {
                if ((Api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityHearthHeap heap) && heap.HasTappableMetal)
                {
                    metalsource = heap;
                    break;
                }
            }
            if (metalsource == null) return false;

            ILiquidMetalSink target = GetTapTarget(tapPos);
            if (target == null)
            {
                if (Api.Side == EnumAppSide.Client) (Api as ICoreClientAPI).TriggerIngameError(this, "nocastingsand", Lang.Get("industrialstory:ingameerror-nocastingsand"));
                return false;
            }

            if (!target.CanReceive(MakeMetalStack(metalsource)))
            {
                if (Api.Side == EnumAppSide.Client) (Api as ICoreClientAPI).TriggerIngameError(this, "nomolds", Lang.Get("industrialstory:ingameerror-nomolds"));
                return false;
            }

            // The client reports success without moving anything. The server does the transfer.
            if (Api.Side != EnumAppSide.Server) return true;

            // The pour starts from the centre of the tap block.
            target.BeginFill(tapPos.ToVec3d().Add(0.5, 0.5, 0.5));

            // Goes through every heap in hearth order, so the farthest row drains first.
            foreach (BlockPos pos in hearthPositions)
            {
                if ((Api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityHearthHeap heap) && heap.HasTappableMetal)
                {
                    ItemStack metalStack = MakeMetalStack(heap);

                    // Drains at most 2 units per step. A heap of 5 units with a sink that takes
                    // everything goes 2, 2, 1. If the sink takes only 1 of 2, only 1 is drained.
                    while (heap.MoltenUnits > 0 && target.CanReceive(metalStack))
                    {
                        int takeUnits = Math.Min(2, heap.MoltenUnits);
                        int remainingUnits = takeUnits;

                        target.ReceiveLiquidMetal(metalStack, ref remainingUnits, TapTemperature);

                        int receivedUnits = takeUnits - remainingUnits;
                        if (receivedUnits <= 0) break; // sink filled up

                        heap.DrainMoltenUnits(receivedUnits);
                        // Rebuilt because the byproduct share per unit depends on the units left.
                        if (heap.MoltenUnits > 0) metalStack = MakeMetalStack(heap);
                    }
                }
            }

            // Called once after every heap is done, followed by the pour sound at the tap.
            target.OnPourOver();
            Api.World.PlaySoundAt(new AssetLocation("sounds/pourmetal"), tapPos, 0.5, byPlayer, true);

            MarkDirty(false);
            return true;
        }

        public void Interact(IPlayer byPlayer)
        {
            // Only the client does anything here.
            ICoreClientAPI capi = Api as ICoreClientAPI;
            if (capi == null) return;

            // Sneaking skips the check and clears any highlights.
            bool sneaking = byPlayer.WorldData.EntityControls.ShiftKey;
            int damagedTiles = 0;
            int wrongTiles = 0;

            int missingTiles = 0;
            if (!sneaking)
            {
                // The callback sorts each mismatched position. Damaged refractory bricks or
                // grating count as damaged, and anything else counts as wrong.
                missingTiles = structure.InCompleteBlockCount(Api.World, Pos, (haveBlock, wantLoc) => {
                    string firstCodePart = haveBlock.FirstCodePart(0);
                    if ((firstCodePart == "refractorybricks" || firstCodePart == "refractorybrickgrating") && haveBlock.Variant["state"] == "damaged") damagedTiles++;
                    else wrongTiles++;
                });

                if (missingTiles > 0)
                {
                    // Kept so the highlights can be cleared on a later interaction or on removal.
                    highlightedStructure = structure;
                }
            }

            if (!sneaking && missingTiles > 0)
            {
                // The message names wrong tiles, damaged tiles or both, and passes the counts.
                if (wrongTiles > 0 && damagedTiles > 0) capi.TriggerIngameError(this, "incomplete", Lang.Get("industrialstory:reverb-structure-wrongdamaged", wrongTiles, damagedTiles));
                else if (wrongTiles > 0) capi.TriggerIngameError(this, "incomplete", Lang.Get("industrialstory:reverb-structure-wrong", wrongTiles));
                else capi.TriggerIngameError(this, "incomplete", Lang.Get("industrialstory:reverb-structure-damaged", damagedTiles));

                HighlightMissingParts(byPlayer);
            }
            else
            {
                // Runs on a sneak or when nothing is missing, and does nothing if no highlight was
                // ever shown.
                highlightedStructure?.ClearHighlights(Api.World, byPlayer);
            }
        }

        void HighlightMissingParts(IPlayer byPlayer)
        {
            AMMultiblockStructure.HighlightIncompletePartsSafe(highlightedStructure, Api.World, byPlayer, Pos);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            // Missing keys read as false or 0. On the client, receivesHeat from here drives the
            // particles. Positions are not stored; Initialize recomputes them.
            receivesHeat = tree.GetBool("receivesHeat");
            TotalHoursLastUpdate = tree.GetDouble("totalHoursLastUpdate");
            StructureComplete = tree.GetBool("structureComplete");
            HearthFormed = tree.GetBool("hearthFormed");
            TapsFormed = tree.GetBool("tapsFormed");

            TotalHoursHeatReceived = tree.GetDouble("totalHoursHeatReceived");
            fireSpreadAllowanceApplied = tree.GetBool("fireSpreadAllowanceApplied");
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            // The keys must match those read in FromTreeAttributes.
            tree.SetBool("receivesHeat", receivesHeat);
            tree.SetDouble("totalHoursLastUpdate", TotalHoursLastUpdate);
            tree.SetBool("structureComplete", StructureComplete);
            tree.SetBool("hearthFormed", HearthFormed);
            tree.SetBool("tapsFormed", TapsFormed);

            tree.SetDouble("totalHoursHeatReceived", TotalHoursHeatReceived);
            tree.SetBool("fireSpreadAllowanceApplied", fireSpreadAllowanceApplied);
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();

            // Restores the bricks, drops the heaps' contents and clears the hearth tiles.
            if (Api.Side == EnumAppSide.Server && HearthFormed) UnformHearth();

            ICoreClientAPI capi = Api as ICoreClientAPI;
            if (capi != null)
            {
                highlightedStructure?.ClearHighlights(Api.World, capi.World.Player);
                DisposeMoltenRenderer(capi);
            }

            // And this on server side only
            if (Api.Side == EnumAppSide.Server && fuelPositions != null)
            {
                foreach (BlockPos fpos in fuelPositions)
                {
                    if (Api.World.BlockAccessor.GetBlockEntity(fpos) is IExternalTickable tickable)
                    {
                        tickable.SetInternallyTicked();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike removal, the hearth stays formed and the piles stay externally ticked. Only the
        /// client visuals are cleaned up.
        /// </summary>
        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();

            ICoreClientAPI capi = Api as ICoreClientAPI;
            if (capi != null)
            {
                highlightedStructure?.ClearHighlights(Api.World, capi.World.Player);
                DisposeMoltenRenderer(capi);
            }
        }

        void DisposeMoltenRenderer(ICoreClientAPI capi)
        {
            // The field is set to null below, so later calls return here.
            if (moltenRenderer == null) return;

            capi.Event.UnregisterRenderer(moltenRenderer, EnumRenderStage.Opaque);
            moltenRenderer.Dispose();
            moltenRenderer = null;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            // An incomplete structure is reported before heat.
            if (!StructureComplete) dsc.AppendLine(Lang.Get("industrialstory:reverb-structure-incomplete"));
            else if (receivesHeat) dsc.AppendLine(Lang.Get("industrialstory:reverb-receives-heat"));
            else dsc.AppendLine(Lang.Get("industrialstory:reverb-ready"));
        }

        private void FormHearth()
        {
            if (Api.Side != EnumAppSide.Server) return;

            Block heapBlock = Api.World.GetBlock(new AssetLocation("industrialstory:hearthheap"));
            Block dummyBlock = Api.World.GetBlock(new AssetLocation("industrialstory:multiblock-dummy"));
            // If a block is missing, nothing changes and the flags stay false.
            if (heapBlock == null || dummyBlock == null) return;

            IBlockAccessor ba = Api.World.BlockAccessor;

            for (int i = 0; i < hearthPositions.Length; i++)
            {
                BlockPos hearthPos = hearthPositions[i];

                // Only air (id 0) is replaced with a heap. Any block already there is kept.
                if (ba.GetBlock(hearthPos).BlockId == 0)
                {
                    ba.SetBlock(heapBlock.BlockId, hearthPos);
                }

                BlockPos basePos = hearthPos.DownCopy(1);
                Block baseBlock = ba.GetBlock(basePos);

                // Only blocks whose code path starts with refractorybricks are swapped. The dummy
                // keeps the original id so UnformHearth can put it back.
                if (baseBlock.Code?.Path.StartsWith("refractorybricks") == true)
                {
                    int originalBlockId = baseBlock.BlockId;
                    ba.SetBlock(dummyBlock.BlockId, basePos);

                    if (ba.GetBlockEntity(basePos) is BEMultiblockDummy dummy)
                    {
                        // These dummies have a zero offset and no IO.
                        dummy.SetOffset(new Vec3i(0, 0, 0), EnumMultiblockIO.None, originalBlockId, 0.75f);
                    }
                }
            }

            foreach (BlockPos tapPos in tapPositions)
            {
                Block tapBlock = ba.GetBlock(tapPos);

                if (tapBlock.Code?.Path.StartsWith("refractorybricks") == true)
                {
                    int originalBlockId = tapBlock.BlockId;
                    ba.SetBlock(dummyBlock.BlockId, tapPos);

                    if (ba.GetBlockEntity(tapPos) is BEMultiblockDummy dummy)
                    {
                        // The offset points from the tap back to this block entity. Facing north,
                        // the left tap gets (2,0,4). The dummy is marked as a metal output.
                        dummy.SetOffset(new Vec3i(Pos.X - tapPos.X, Pos.Y - tapPos.Y, Pos.Z - tapPos.Z), EnumMultiblockIO.MetalOutput, originalBlockId, 1f);
                    }
                }
            }

            // The flags are set even if some positions held other blocks and were left as they
            // were.
            HearthFormed = true;
            TapsFormed = true;
            MarkDirty(false);
        }

        private void UnformHearth()
        {
            if (Api.Side != EnumAppSide.Server) return;

            IBlockAccessor ba = Api.World.BlockAccessor;

            for (int i = 0; i < hearthPositions.Length; i++)
            {
                BlockPos hearthPos = hearthPositions[i];
                BlockPos basePos = hearthPos.DownCopy(1);

                // Puts back the brick recorded by each dummy. Dummies that recorded id 0 stay.
                if (ba.GetBlockEntity(basePos) is BEMultiblockDummy dummy && dummy.OriginalBlockId != 0)
                {
                    ba.SetBlock(dummy.OriginalBlockId, basePos);
                }

                if (ba.GetBlockEntity(hearthPos) is BlockEntityHearthHeap heap)
                {
                    // Contents are dropped before the tile is set to air.
                    heap.DropContents();
                    ba.SetBlock(0, hearthPos);
                }
            }

            foreach (BlockPos tapPos in tapPositions)
            {
                if (ba.GetBlockEntity(tapPos) is BEMultiblockDummy dummy && dummy.OriginalBlockId != 0)
                {
                    ba.SetBlock(dummy.OriginalBlockId, tapPos);
                }
            }

            // The flags are not marked dirty here; the only caller is block removal.
            HearthFormed = false;
            TapsFormed = false;
        }
    }

}
