/*
 * Runs the core of a multiblock blast furnace. The server tick first pulls item entities from the
 * six-block stack column, plus the contents of a hopper sitting above it, and packs each recipe's
 * full cost into a stored charge block, keeping at most six. It then smelts the front block in
 * timed batches while burning that block's fuel, and adds finished units to a molten pool that a
 * shift-hammer click on the front face pours into a sink below and in front. Bellows air raises
 * the target temperature and decays every second, and the structure is rechecked every fifth tick.
 * The client only draws smoke and fire particles and loops a fire sound while burning. State is
 * saved in a versioned tree layout, and older layouts are migrated on the server when loaded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// <summary>
    /// Core block entity of the furnace. It takes bellows air through BlowAirInto and reports a
    /// heat strength of 7 to neighbours while burning.
    /// </summary>
    public class BlockEntityBlastFurnace : BlockEntity, IMultiblockCore, IBellowsAirReceiver, IHeatSource
    {
        /// <summary>
        /// Target temperature with no extra air, and the threshold above which particles and fire
        /// columns grow.
        /// </summary>
        public const int BaseTempCap = 900;
        public const int MaxTempCap = 1500;
        /// <summary>
        /// Cap on extraOxygenRate; the highest target is 900 × (1 + 2/3) = 1500, the same value as
        /// MaxTempCap.
        /// </summary>
        private const float MaxExtraHeatRate = 2f / 3f;
        /// <summary>
        /// Batch duration is TotalOreUnits / 200 in-game hours; for example, a 400-unit recipe
        /// needs 2 hours at or above its melting point.
        /// </summary>
        public const int SmeltUnitsPerHour = 200;
        /// <summary>
        /// Matches the six stack rows; intake stops adding blocks once this many are stored.
        /// </summary>
        public const int ChargeBlockCapacity = 6;
        /// <summary>
        /// TryStartBatch refuses a batch whose units would push the molten pool past this amount.
        /// </summary>
        public const int MoltenUnitCapacity = 1600;
        /// <summary>
        /// In-game hours one fuel item burns before BurnFuel consumes the next.
        /// </summary>
        public const float FuelBurnHours = 1f;
        /// <summary>
        /// Saves whose chargeDataVersion is at least this value are read as structured charge
        /// blocks; older ones are migrated.
        /// </summary>
        private const int StructuredChargeDataVersion = 2;
        /// <summary>
        /// Version written by ToTreeAttributes.
        /// </summary>
        private const int ChargeDataVersion = 4;
        /// <summary>
        /// A "-lit" or "-cold" suffix is appended to this code to pick the block placed in the
        /// stack column.
        /// </summary>
        private const string ContentsBlockCode = "industrialstory:blastfurnacecontents";

        /// <summary>
        /// These positions depend on the block's side variant, so they stay empty until Initialize
        /// fills them.
        /// </summary>
        private BlockPos[] stackPositions = Array.Empty<BlockPos>();
        private BlockPos[] tuyerePositions = Array.Empty<BlockPos>();
        /// <summary>
        /// One block above the top stack row; a hopper found here feeds the intake.
        /// </summary>
        private BlockPos smokePos;

        /// <summary>
        /// Degrees Celsius; 20 is the ambient value restored on dismantle.
        /// </summary>
        private float furnaceTemperature = 20f;

        // Each stacked charge block holds the full cost of one recipe; the front block is smelted first.
        private readonly List<StoredChargeBlock> chargeBlocks = new List<StoredChargeBlock>();
        /// <summary>
        /// Items from a migrated save that did not fill a whole recipe; they are only dropped on
        /// dismantle and never smelted.
        /// </summary>
        private readonly Dictionary<string, int> legacyLooseItems = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Byproduct totals for the whole molten pool; a tap drains them in proportion to the units
        /// poured.
        /// </summary>
        private readonly Dictionary<string, double> moltenByproducts = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>
        /// Fraction of extra air lost per second; the block's "airDecayPerSecond" attribute
        /// overrides it in Initialize.
        /// </summary>
        private float airDecayPerSecond = 0.72f;

        ILoadedSound ambientSound;
        /// <summary>
        /// One static instance shared by every furnace; the client tick changes its quantity and
        /// position just before each spawn.
        /// </summary>
        static SimpleParticleProperties smoke;

        /// <summary>
        /// Extra fraction added to the base target temperature, from 0 to 2/3; it is reset to 0
        /// whenever the fire is out.
        /// </summary>
        float extraOxygenRate;
        /// <summary>
        /// Not saved, so after a load it starts from Initialize and hours spent unloaded are never
        /// caught up.
        /// </summary>
        double lastTickTotalHours;

        /// <summary>
        /// Cached from the front charge block by UpdateChargeIdentity; clients reading an older
        /// layout get it from the tree instead.
        /// </summary>
        private string chargeRecipeCode;
        /// <summary>
        /// Output metal of the front block; while blocks are stored, intake accepts only recipes
        /// with this same metal.
        /// </summary>
        private string chargeMetal;
        /// <summary>
        /// Sum of TotalOreUnits over the stored charge blocks.
        /// </summary>
        private int chargeUnits;
        /// <summary>
        /// Hours left on the fuel item currently burning; it can fall to zero or below before
        /// BurnFuel refuels.
        /// </summary>
        private float fuelHoursRemaining;
        /// <summary>
        /// Units of the running batch, or 0 when no batch is running.
        /// </summary>
        private int batchUnits;
        /// <summary>
        /// Hours of progress on the running batch; it only grows while burning at or above the
        /// melting point.
        /// </summary>
        private float batchProgressHours;
        private int moltenUnits;
        private string moltenMetal;
        /// <summary>
        /// Starts at 0, so the first formed tick runs a structure check, and then every fifth tick
        /// does.
        /// </summary>
        private int structureCheckCountdown;
        /// <summary>
        /// Not saved, so the tuyere retrofit runs on the first server tick of each loaded instance.
        /// </summary>
        private bool legacyTuyeresRetrofitted;

        /// <summary>
        /// Temperature handed to the sink with each poured portion.
        /// </summary>
        public const float TapTemperature = 1250;

        /// <summary>
        /// Builds the shared smoke template once for every furnace.
        /// </summary>
        static BlockEntityBlastFurnace()
        {
            smoke = new SimpleParticleProperties(
                1, 2,
                ColorUtil.ToRgba(128, 110, 110, 110),
                new Vec3d(), new Vec3d(),
                new Vec3f(-0.2f, 0.5f, -0.2f),
                new Vec3f(0.2f, 0.7f, 0.2f),
                3,
                0,
                0.75f, 1.25f,
                EnumParticleModel.Quad
            );
            // The smoke keeps moving on its own initial velocity.
            smoke.SelfPropelled = true;
            // Opacity falls linearly over the particle's life while its size grows, so the smoke
            // fades as it spreads.
            smoke.OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -255);
            smoke.SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, 2);
        }

        public bool IsFormed { get; private set; }
        public bool IsBurning { get; private set; }
        public float FurnaceTemperature { get { return furnaceTemperature; } }
        public int MoltenUnits { get { return moltenUnits; } }
        public string MoltenMetal { get { return moltenMetal; } }
        public int OreUnits { get { return chargeUnits; } }
        public int ChargeBlockCount { get { return chargeBlocks.Count; } }
        /// <summary>
        /// Index 0 is the block being smelted; null when nothing is stored.
        /// </summary>
        private StoredChargeBlock CurrentCharge { get { return chargeBlocks.Count > 0 ? chargeBlocks[0] : null; } }
        // A furnace loaded from disk reads its tree before Initialize sets Api: the world it loads in resolves until then.
        private ICoreAPI loadingApi;
        /// <summary>
        /// Null until the mod system can be found through the live or loading API; intake, batch
        /// starts and recipe lookups all stop while it is null.
        /// </summary>
        private BlastFurnaceRecipeRegistry Registry { get { return (Api ?? loadingApi)?.ModLoader?.GetModSystem<IndustrialStoryModSystem>(true)?.BlastFurnaceRecipeRegistry; } }
        /// <summary>
        /// Falls back to the cached code when no blocks are held, which is the case on a client
        /// that loaded an older layout.
        /// </summary>
        public BlastFurnaceRecipe ChargeRecipe { get { return Registry?.GetRecipeByCode(CurrentCharge?.RecipeCode ?? chargeRecipeCode); } }

        /// <summary>
        /// Computes the rotated multiblock positions and registers tick listeners: one per second
        /// on the server, and on the client one for smoke, one for fire and a sound refresh.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            // Time before Initialize is never counted as smelting or burning time.
            lastTickTotalHours = api.World.Calendar.TotalHours;
            airDecayPerSecond = Block.Attributes?["airDecayPerSecond"].AsFloat(0.72f) ?? 0.72f;

            // Stack column is six blocks tall, one block behind the core.
            stackPositions = new BlockPos[6];
            for (int i = 0; i < 6; i++)
            {
                // Local offset (0, 1 + i, -1) gives rows y+1 through y+6 of the column behind the
                // core.
                stackPositions[i] = GetRotatedPos(0, 1 + i, -1);
            }

            // Four tuyere spots flank the column at height 1: two on each side, at x offsets -2,
            // -1, 1 and 2.
            tuyerePositions = new BlockPos[]
            {
                GetRotatedPos(-2, 1, -1),
                GetRotatedPos(-1, 1, -1),
                GetRotatedPos(1, 1, -1),
                GetRotatedPos(2, 1, -1)
            };

            // The exhaust and hopper position sits directly above stack row 5.
            smokePos = GetRotatedPos(0, 7, -1);

            if (api.Side == EnumAppSide.Server)
            {
                RegisterGameTickListener(OnServerTick1s, 1000);
            }
            else
            {
                RegisterGameTickListener(OnClientTick400ms, 400);
                RegisterGameTickListener(OnFireTick50ms, 50);
                updateSoundState();
            }
        }

        /// <summary>
        /// Maps the side variant to a clockwise Y rotation in degrees; a missing or unknown side
        /// counts as north, which is 0.
        /// </summary>
        private int GetRotationY()
        {
            string side = Block.Variant["side"] ?? "north";
            switch (side)
            {
                case "east": return 270;
                case "south": return 180;
                case "west": return 90;
                default: return 0;
            }
        }

        /// <summary>
        /// Turns a local offset into a world position. For north the offset is used as it is; for
        /// east (270), the local offset (0, 1, -1) becomes Pos + (1, 1, 0), so "behind" points to
        /// +X there.
        /// </summary>
        private BlockPos GetRotatedPos(int x, int y, int z)
        {
            switch (GetRotationY())
            {
                case 90: return Pos.AddCopy(z, y, -x);
                case 180: return Pos.AddCopy(-x, y, -z);
                case 270: return Pos.AddCopy(-z, y, x);
                default: return Pos.AddCopy(x, y, z);
            }
        }

        public BlockPos[] StackPositions { get { return stackPositions; } }

        /// <summary>
        /// Compares by position equality against the four tuyere spots computed in Initialize.
        /// </summary>
        public bool IsTuyerePosition(BlockPos pos)
        {
            foreach (BlockPos tuyere in tuyerePositions)
            {
                if (tuyere.Equals(pos)) return true;
            }
            return false;
        }

        /// <summary>
        /// Server only. It asks the multiblock behavior to retrofit legacy dummy blocks. The
        /// callback answers with the tuyere block id for tuyere positions and 0 for every other
        /// position.
        /// </summary>
        private void RetrofitLegacyTuyereDummies()
        {
            if (Api.Side != EnumAppSide.Server) return;

            Block tuyere = null;
            Block.GetBehavior<MultiblockBehavior>()?.RetrofitLegacyDummies(Api.World, Pos,
                (pos, blockNumber) =>
                {
                    if (!IsTuyerePosition(pos)) return 0;
                    // The tuyere block is looked up at most once per retrofit call and reused for
                    // the remaining positions.
                    tuyere ??= Api.World.GetBlock(new AssetLocation(
                        "industrialstory:blastfurnacetuyere-" + (Block.Variant["side"] ?? "north")));
                    return tuyere?.BlockId ?? 0;
                });
        }
        /// <summary>
        /// Runs on the client every 400 ms while formed and burning; it doubles the smoke amount
        /// above the base temperature.
        /// </summary>
        private void OnClientTick400ms(float dt)
        {
            if (!IsFormed || !IsBurning) return;

            bool spawnSecond = furnaceTemperature > BaseTempCap;
            BlockPos exhaust = GetExhaustPos();

            smoke.MinQuantity = spawnSecond ? 2 : 1;
            // Spawns smoke over a 0.4 × 0.2 × 0.4 box that starts 0.3 into the exhaust block.
            smoke.MinPos.Set(exhaust.X + 0.3, exhaust.Y, exhaust.Z + 0.3);
            smoke.AddPos.Set(0.4, 0.2, 0.4);
            Api.World.SpawnParticles(smoke, null);
        }

        /// <summary>
        /// With a hopper occupying smokePos, the smoke and the top fire column move up one block so
        /// they sit above the hopper.
        /// </summary>
        private BlockPos GetExhaustPos()
        {
            return GetChargingHopper() == null ? smokePos : smokePos.UpCopy();
        }

        /// <summary>
        /// Every 50 ms, fire columns rise at stack rows 0, 2 and 4 and at the exhaust. The bottom
        /// row is 1.5 times stronger, the exhaust twice as strong, and everything scales by 1.5
        /// above 900°C.
        /// </summary>
        private void OnFireTick50ms(float dt)
        {
            if (!IsFormed || !IsBurning) return;

            float intensity = furnaceTemperature > BaseTempCap ? 1.5f : 1f;

            FurnaceFireParticles.SpawnFireColumn(Api.World, stackPositions[0], 1.5f * intensity);
            FurnaceFireParticles.SpawnFireColumn(Api.World, stackPositions[2], intensity);
            FurnaceFireParticles.SpawnFireColumn(Api.World, stackPositions[4], intensity);
            FurnaceFireParticles.SpawnFireColumn(Api.World, GetExhaustPos(), 2f * intensity, 1.5f);
        }

        /// <summary>
        /// Brings the looping sound in line with IsBurning; it is called on Initialize and whenever
        /// a sync changes IsBurning.
        /// </summary>
        void updateSoundState()
        {
            if (this.IsBurning)
            {
                startSound();
            }
            else
            {
                stopSound();
            }
        }

        void startSound()
        {
            // The null check keeps a single sound per furnace, and only the client plays one.
            if (ambientSound == null && Api?.Side == EnumAppSide.Client)
            {
                ambientSound = ((ICoreClientAPI)Api).World.LoadSound(new SoundParams()
                {
                    Location = new AssetLocation("sounds/environment/fire.ogg"),
                    ShouldLoop = true,
                    Position = Pos.ToVec3f().Add(0.5f, 1.5f, 0.5f),
                    DisposeOnFinish = false,
                    Volume = 0.5f,
                    Range = 12
                });

                ambientSound?.Start();
            }
        }

        /// <summary>
        /// Disposing and clearing the field lets startSound create a fresh sound later.
        /// </summary>
        void stopSound()
        {
            ambientSound?.Stop();
            ambientSound?.Dispose();
            ambientSound = null;
        }

        /// <summary>
        /// Runs once per second on the server: retrofit once, check the structure, take in charge,
        /// refresh the column, then smelt, heat, decay the air and burn fuel, and sync only if
        /// something changed.
        /// </summary>
        private void OnServerTick1s(float dt)
        {
            if (!legacyTuyeresRetrofitted)
            {
                legacyTuyeresRetrofitted = true;
                // Runs even when the furnace is not formed, since it comes before the IsFormed
                // check.
                RetrofitLegacyTuyereDummies();
            }

            if (!IsFormed) return;

            if (--structureCheckCountdown <= 0)
            {
                structureCheckCountdown = 5;
                MultiblockBehavior multiblock = Block.GetBehavior<MultiblockBehavior>();

                if (multiblock?.Structure != null
                    && multiblock.Structure.InCompleteBlockCount(Api.World, Pos, null) > 0)
                {
                    multiblock.DismantleMultiblock(Api.World, Pos, null);
                    return;
                }
            }

            // Charging runs whether or not a recipe is selected yet.
            ChargeFromColumn();
            // Runs right after intake, so blocks stored this tick show in the column at once.
            UpdateStackColumn();

            // Uses calendar hours, not dt, so batch and fuel timing follow game time. A paused or
            // rewound calendar gives zero or negative hours and skips smelting, heating and
            // burning.
            double hoursPassed = Api.World.Calendar.TotalHours - lastTickTotalHours;
            if (hoursPassed <= 0) return;
            lastTickTotalHours = Api.World.Calendar.TotalHours;

            // Smelting advances against the temperature before this tick's heating change.
            bool dirty = AdvanceSmelting(hoursPassed);

            // For example, a rate of 0.5 gives a target of 900 × 1.5 = 1350°C; an unlit furnace
            // falls toward 20°C.
            float targetTemp = IsBurning ? BaseTempCap * (1f + extraOxygenRate) : 20;
            float newTemp = ChangeTemperature(furnaceTemperature, targetTemp, dt);
            // Steps of 0.5° or less are dropped, so the value stops changing once it is within
            // half a degree of the target and stops causing syncs.
            if (Math.Abs(furnaceTemperature - newTemp) > 0.5f)
            {
                furnaceTemperature = newTemp;
                dirty = true;
            }

            if (!IsBurning)
            {
                extraOxygenRate = 0;
            }
            else
            {
                // With dt = 1 s and the default decay of 0.72, only 28% of the extra air is left
                // each second. Math.Max keeps a long dt from turning the rate negative.
                extraOxygenRate *= Math.Max(0, 1 - dt * airDecayPerSecond);
            }

            // Fuel is burned after smelting, so a batch that finishes this tick can still
            // extinguish the fire in CompleteBatch.
            dirty |= BurnFuel(hoursPassed);

            if (dirty) MarkDirty(false, null);
        }

        // A heat source asymptotically heats toward its target temperature.
        private static float ChangeTemperature(float fromTemp, float toTemp, float dt)
        {
            float diff = Math.Abs(fromTemp - toTemp);
            dt = dt + dt * (diff / 28);   // Scaled with temperature difference

            if (diff < dt) return toTemp;

            if (fromTemp > toTemp) dt = -dt;
            if (Math.Abs(fromTemp - toTemp) < 1) return toTemp; // Fix endless flip flop at near zero dt
            return fromTemp + dt;
        }

        /// <summary>
        /// Lighting needs fuel in the front charge block; loose items and later blocks do not
        /// count.
        /// </summary>
        public bool CanIgnite()
        {
            return IsFormed && !IsBurning && CurrentCharge?.FuelCount > 0;
        }

        /// <summary>
        /// Server only. It spends one fuel item for the first hour and resets the hour mark so time
        /// before ignition is not billed.
        /// </summary>
        public void TryIgnite()
        {
            if (!CanIgnite() || Api.Side != EnumAppSide.Server) return;

            CurrentCharge.ConsumeOneFuel();
            fuelHoursRemaining = FuelBurnHours;
            IsBurning = true;
            lastTickTotalHours = Api.World.Calendar.TotalHours;
            MarkDirty(true);
        }

        /// <summary>
        /// Subtracts elapsed hours and adds one hour per fuel item taken from the front block until
        /// the balance is positive. For example, 0.2 h left and 0.5 h passed gives -0.3, one fuel
        /// is taken, and 0.7 h remain. With no fuel the fire goes out.
        /// </summary>
        private bool BurnFuel(double hoursPassed)
        {
            if (!IsBurning) return false;

            fuelHoursRemaining -= (float)hoursPassed;
            bool dirty = false;

            while (fuelHoursRemaining <= 0f)
            {
                // No further fuel is consumed once the current batch has run its full time.
                if (batchUnits > 0 && batchProgressHours >= batchUnits / (float)SmeltUnitsPerHour) break;

                if (CurrentCharge?.ConsumeOneFuel() == true)
                {
                    fuelHoursRemaining += FuelBurnHours;
                    dirty = true;
                }
                else
                {
                    IsBurning = false;
                    fuelHoursRemaining = 0f;
                    dirty = true;
                    break;
                }
            }

            return dirty;
        }

        /// <summary>
        /// Returns true on every tick a batch advances, so a running smelt syncs each second;
        /// returns false when no recipe is known or no batch can start.
        /// </summary>
        private bool AdvanceSmelting(double hoursPassed)
        {
            BlastFurnaceRecipe recipe = ChargeRecipe;
            if (recipe == null) return false;

            // A batch starts lazily on the first tick where TryStartBatch's conditions hold.
            if (batchUnits == 0 && !TryStartBatch(recipe)) return false;

            // A batch pauses below the recipe's melting point; the charge stays in the stack
            // until the furnace is hot again.
            if (!IsBurning || furnaceTemperature < recipe.MeltingPoint) return false;

            batchProgressHours += (float)hoursPassed;
            if (batchProgressHours >= batchUnits / (float)SmeltUnitsPerHour)
            {
                CompleteBatch(recipe);
            }

            return true;
        }

        /// <summary>
        /// A batch needs burning at or above the recipe's melting point, a front block of that
        /// recipe, a pool that is empty or of the same metal, and room in the pool. For example,
        /// 1500 molten units plus a 200-unit recipe exceeds 1600, so smelting waits until the pool
        /// is tapped.
        /// </summary>
        private bool TryStartBatch(BlastFurnaceRecipe recipe)
        {
            if (!IsBurning || furnaceTemperature < recipe.MeltingPoint) return false;
            if (CurrentCharge == null || CurrentCharge.RecipeCode != recipe.Code) return false;
            if (moltenUnits > 0 && moltenMetal != recipe.OutputMetal) return false;
            if (moltenUnits + recipe.TotalOreUnits > MoltenUnitCapacity) return false;

            batchUnits = recipe.TotalOreUnits;
            batchProgressHours = 0;
            return true;
        }

        /// <summary>
        /// Moves the front block's ore units and byproducts into the molten pool and resets the
        /// batch. It does nothing if the front block no longer matches the recipe.
        /// </summary>
        private void CompleteBatch(BlastFurnaceRecipe recipe)
        {
            StoredChargeBlock front = CurrentCharge;
            if (front == null || front.RecipeCode != recipe.Code) return;

            // The charge blocks above move down one position per batch.
            chargeBlocks.RemoveAt(0);
            // Clamped so chargeUnits never drops below zero.
            chargeUnits = Math.Max(0, chargeUnits - recipe.TotalOreUnits);
            moltenUnits += recipe.TotalOreUnits;
            ByproductContent.Add(moltenByproducts, front.Byproducts, 1);

            // Written on every batch; TryStartBatch has already ensured it matches any metal in
            // the pool.
            moltenMetal = recipe.OutputMetal;
            batchUnits = 0;
            batchProgressHours = 0;
            // The last lump burns out with the batch.
            if (fuelHoursRemaining <= 0)
            {
                IsBurning = false;
                fuelHoursRemaining = 0;
            }
            // Refreshes the cached recipe and metal from the new front block, or clears them once
            // the list is empty.
            UpdateChargeIdentity();
        }

        /// <summary>
        /// Refreshes chargeRecipeCode and chargeMetal from the front block; both become null when
        /// no blocks remain or the recipe code is unknown.
        /// </summary>
        private void UpdateChargeIdentity()
        {
            string code = CurrentCharge?.RecipeCode;
            BlastFurnaceRecipe recipe = Registry?.GetRecipeByCode(code);
            chargeRecipeCode = code;
            chargeMetal = recipe?.OutputMetal;
        }

        // ---------------------------------------------------------------- charge intake

        // Runs the charge intake outside the server tick.
        public void RunChargeIntakeForChecks()
        {
            // Intake changes world entities and blocks, so only the server runs it.
            if (Api.Side != EnumAppSide.Server) return;
            ChargeFromColumn();
            UpdateStackColumn();
        }

        // Items dropped into the stack column, plus the hopper's contents, are counted until a
        // recipe's cost is met; the whole cost is then stored as one charge block.
        private void ChargeFromColumn()
        {
            // Without the recipe registry no allocation can be tried, and leftovers are not lifted
            // either.
            if (Registry == null) return;

            BlockPos lowest = stackPositions[0];
            BlockPos top = stackPositions[stackPositions.Length - 1];
            // Midpoint of the column, also used as the position of the charge sound.
            Vec3d colCenter = new Vec3d(lowest.X + 0.5, (lowest.Y + top.Y) / 2.0 + 0.5, lowest.Z + 0.5);

            // A broad box search around the column; the exact column test follows below.
            Entity[] itemEntities = Api.World.GetEntitiesAround(colCenter, 1.5f, 4.5f,
                (e) => e is EntityItem && e.Alive);

            List<EntityItem> candidates = new List<EntityItem>();
            Dictionary<string, int> available = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (EntityItem ent in itemEntities)
            {
                ItemStack stack = ent.Itemstack;
                if (stack?.Collectible?.Code == null || stack.StackSize <= 0) continue;

                EntityPos ep = ent.ServerPos;
                // Keeps only items whose block X and Z equal the column's.
                if ((int)Math.Floor(ep.X) != lowest.X || (int)Math.Floor(ep.Z) != lowest.Z) continue;

                int feetY = (int)Math.Floor(ep.Y);
                // Accepts items from one block below the bottom row to one above the top row.
                if (feetY < lowest.Y - 1 || feetY > top.Y + 1) continue;

                candidates.Add(ent);

                string itemCode = stack.Collectible.Code.ToString();
                available.TryGetValue(itemCode, out int known);
                // Totals are keyed by the full code string, so matching stacks from several
                // entities add up.
                available[itemCode] = known + stack.StackSize;
            }

            // Hopper items count toward a recipe but are only taken for the part that ground items
            // cannot cover.
            BlockEntityBlastFurnaceHopper hopper = GetChargingHopper();
            if (hopper != null)
            {
                foreach (ItemSlot slot in hopper.Inventory)
                {
                    ItemStack stack = slot.Itemstack;
                    if (stack?.Collectible?.Code == null || stack.StackSize <= 0) continue;

                    string itemCode = stack.Collectible.Code.ToString();
                    available.TryGetValue(itemCode, out int known);
                    available[itemCode] = known + stack.StackSize;
                }
            }

            bool placed = false;
            // Each pass stores at most one block, using the first recipe in registry order that
            // the pooled items can pay for in full.
            while (chargeBlocks.Count < ChargeBlockCapacity)
            {
                BlastFurnaceRecipe recipe = null;
                BlastFurnaceChargeAllocation allocation = null;

                foreach (BlastFurnaceRecipe candidate in Registry.Recipes)
                {
                    // Intake never mixes output metals, either with stored blocks or with a molten
                    // pool that still holds metal.
                    if (chargeBlocks.Count > 0 && candidate.OutputMetal != chargeMetal) continue;
                    if (moltenUnits > 0 && moltenMetal != null && candidate.OutputMetal != moltenMetal) continue;

                    if (candidate.TryAllocate(available, out BlastFurnaceChargeAllocation candidateAllocation))
                    {
                        recipe = candidate;
                        allocation = candidateAllocation;
                        break;
                    }
                }

                if (recipe == null) break;

                // Only the ore call passes a units function, which is what makes TakeAllocation
                // collect byproduct data; fuel and flux carry none.
                Dictionary<string, double> byproducts = TakeAllocation(candidates, hopper, allocation.OreItems, recipe.GetOreUnitsPerItem);
                TakeAllocation(candidates, hopper, allocation.FuelItems);
                TakeAllocation(candidates, hopper, allocation.FluxItems);

                // Lowering the pooled counts keeps the next pass from spending the same items
                // twice.
                SubtractAllocation(available, allocation.OreItems);
                SubtractAllocation(available, allocation.FuelItems);
                SubtractAllocation(available, allocation.FluxItems);

                chargeBlocks.Add(new StoredChargeBlock(recipe.Code, allocation, byproducts));
                chargeUnits += recipe.TotalOreUnits;
                UpdateChargeIdentity();
                placed = true;
            }

            // One sound and one sync per tick, however many blocks were stored.
            if (placed)
            {
                FinishChargeOperation(colCenter);
            }

            // Runs even when nothing was stored, so unusable items still move up onto the charge.
            LiftLeftoversToColumnTop(candidates);
        }

        // Leftover items settle on top of the stored charge blocks.
        private void LiftLeftoversToColumnTop(List<EntityItem> entities)
        {
            if (entities.Count == 0) return;

            int topIndex = Math.Min(chargeBlocks.Count, stackPositions.Length - 1);
            BlockPos top = stackPositions[topIndex];
            double restY = top.Y;
            bool lifted = false;

            foreach (EntityItem entity in entities)
            {
                if (entity.Itemstack == null || entity.Itemstack.StackSize <= 0 || !entity.Alive) continue;
                if (entity.ServerPos.Y >= restY) continue;

                entity.TeleportToDouble(top.X + 0.5, restY + 0.1, top.Z + 0.5);
                lifted = true;
            }

            if (lifted)
            {
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/gravel"),
                    top.X + 0.5, restY, top.Z + 0.5);
            }
        }

        /// <summary>
        /// Every code in the allocation must already be a key in available, since the indexer read
        /// would otherwise fail. Results are clamped at zero.
        /// </summary>
        private static void SubtractAllocation(Dictionary<string, int> available, Dictionary<string, int> allocation)
        {
            foreach ((string code, int count) in allocation)
            {
                available[code] = Math.Max(0, available[code] - count);
            }
        }

        /// <summary>
        /// Takes allocated counts from the column items in list order. A stack that is used up
        /// kills its entity; otherwise its size is reduced. Whatever could not be found is returned
        /// as a shortfall per code.
        /// </summary>
        private Dictionary<string, double> TakeAllocationFromEntities(
            List<EntityItem> entities,
            Dictionary<string, int> allocation,
            Func<string, int> unitsPerItem,
            out Dictionary<string, int> shortfall)
        {
            shortfall = new Dictionary<string, int>(StringComparer.Ordinal);
            var byproducts = new Dictionary<string, double>(StringComparer.Ordinal);

            foreach ((string code, int count) in allocation)
            {
                int remaining = count;
                foreach (EntityItem entity in entities)
                {
                    if (remaining <= 0) break;

                    ItemStack stack = entity.Itemstack;
                    // Entities emptied earlier have a null stack and are skipped here.
                    if (stack?.Collectible?.Code?.ToString() != code || stack.StackSize <= 0) continue;

                    int taken = Math.Min(remaining, stack.StackSize);
                    if (unitsPerItem != null)
                        ByproductContent.Add(byproducts, ByproductContent.Read(stack), taken);
                    remaining -= taken;
                    if (taken >= stack.StackSize)
                    {
                        entity.Itemstack = null;
                        entity.Die(EnumDespawnReason.Removed);
                    }
                    else
                    {
                        stack.StackSize -= taken;
                        entity.Itemstack = stack;
                    }
                }

                if (remaining > 0)
                {
                    shortfall[code] = remaining;
                }
            }

            return byproducts;
        }

        /// <summary>
        /// The hopper is whatever block entity of that type sits at smokePos; the result is null
        /// before Api is set.
        /// </summary>
        public BlockEntityBlastFurnaceHopper GetChargingHopper()
        {
            return Api?.World.BlockAccessor.GetBlockEntity(smokePos) as BlockEntityBlastFurnaceHopper;
        }

        /// <summary>
        /// Takes from ground items first, then covers any shortfall from the hopper's slots in
        /// inventory order. The byproducts gathered from the hopper go into the same map as those
        /// from the ground items.
        /// </summary>
        private Dictionary<string, double> TakeAllocation(
            List<EntityItem> entities,
            BlockEntityBlastFurnaceHopper hopper,
            Dictionary<string, int> allocation,
            Func<string, int> unitsPerItem = null)
        {
            Dictionary<string, double> byproducts = TakeAllocationFromEntities(entities, allocation, unitsPerItem, out var shortfall);
            if (hopper == null || shortfall.Count == 0) return byproducts;

            bool consumed = false;
            foreach ((string code, int count) in shortfall)
            {
                int remaining = count;
                foreach (ItemSlot slot in hopper.Inventory)
                {
                    if (remaining <= 0) break;

                    ItemStack stack = slot.Itemstack;
                    if (stack?.Collectible?.Code?.ToString() != code || stack.StackSize <= 0) continue;

                    int taken = Math.Min(remaining, stack.StackSize);
                    if (unitsPerItem != null)
                        ByproductContent.Add(byproducts, ByproductContent.Read(stack), taken);
                    remaining -= taken;
                    stack.StackSize -= taken;
                    // Each touched slot is marked dirty, a slot at zero is emptied, and the hopper
                    // is marked dirty once at the end.
                    if (stack.StackSize <= 0) slot.Itemstack = null;
                    slot.MarkDirty();
                    consumed = true;
                }
            }

            if (consumed) hopper.MarkDirty();
            return byproducts;
        }

        /// <summary>
        /// Plays the charge sound at the column centre and syncs without a full redraw.
        /// </summary>
        private void FinishChargeOperation(Vec3d colCenter)
        {
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/gravel"),
                colCenter.X, colCenter.Y, colCenter.Z);
            MarkDirty(false);
        }

        // ---------------------------------------------------------------- stack rendering

        // The stack column mirrors the charge: one contents block per charge block, from the
        // bottom up, "lit" while the furnace burns.
        private void UpdateStackColumn()
        {
            int placed = Math.Min(stackPositions.Length, chargeBlocks.Count);
            string wanted = IsBurning ? "lit" : "cold";
            IBlockAccessor ba = Api.World.BlockAccessor;
            Block contents = null;

            for (int i = 0; i < stackPositions.Length; i++)
            {
                Block held = ba.GetBlock(stackPositions[i]);
                bool isContents = held.Code?.Path.StartsWith("blastfurnacecontents") == true;

                if (i < placed)
                {
                    // A row is replaced only when it holds a contents block in the wrong state or
                    // is air (id 0). Any other block there is left alone, so a stray block can
                    // hide a stored charge block.
                    if ((!isContents || held.Variant["state"] != wanted) && (isContents || held.Id == 0))
                    {
                        // The contents block for the wanted state is resolved at most once per
                        // call.
                        contents ??= Api.World.GetBlock(new AssetLocation(ContentsBlockCode + "-" + wanted));
                        if (contents != null) ba.SetBlock(contents.Id, stackPositions[i]);
                    }
                }
                else if (isContents)
                {
                    // Rows above the stored count lose only contents blocks; other blocks stay.
                    ba.SetBlock(0, stackPositions[i]);
                }
            }
        }

        /// <summary>
        /// Removes every contents block from the column, whatever its state.
        /// </summary>
        private void ClearStackColumn()
        {
            IBlockAccessor ba = Api.World.BlockAccessor;
            foreach (BlockPos pos in stackPositions)
            {
                if (ba.GetBlock(pos).Code?.Path.StartsWith("blastfurnacecontents") == true)
                    ba.SetBlock(0, pos);
            }
        }

        /// <summary>
        /// Spills every stored block's items and any legacy loose items one block in front of the
        /// core, then clears all charge state. Ore stacks get the block's byproduct totals passed
        /// through ByproductContent.PerUnit with that block's total ore item count.
        /// </summary>
        private void DropCharge()
        {
            Vec3d dropPos = GetRotatedPos(0, 0, 1).ToVec3d().Add(0.5, 0.5, 0.5);

            foreach (StoredChargeBlock block in chargeBlocks)
            {
                int units = 0;
                foreach (int count in block.OreItems.Values) units += count;
                DropCounts(block.OreItems, dropPos, ByproductContent.PerUnit(block.Byproducts, units));
                DropCounts(block.FuelItems, dropPos);
                DropCounts(block.FluxItems, dropPos);
            }
            DropCounts(legacyLooseItems, dropPos);

            chargeBlocks.Clear();
            legacyLooseItems.Clear();
            chargeUnits = 0;
            chargeRecipeCode = null;
            chargeMetal = null;
        }

        /// <summary>
        /// Splits each count into stacks no larger than the item's MaxStackSize. For example, 70 of
        /// an item with a max of 64 becomes 64 and 6. Codes that resolve to no item are skipped.
        /// </summary>
        private void DropCounts(Dictionary<string, int> counts, Vec3d dropPos, IReadOnlyDictionary<string, double> byproducts = null)
        {
            foreach ((string code, int count) in counts)
            {
                Item item = Api.World.GetItem(new AssetLocation(code));
                if (item == null) continue;

                for (int remaining = count; remaining > 0;)
                {
                    int amount = Math.Min(remaining, item.MaxStackSize);
                    ItemStack stack = new ItemStack(item, amount);
                    if (byproducts != null) ByproductContent.Write(stack, byproducts);
                    Api.World.SpawnItemEntity(stack, dropPos);
                    remaining -= amount;
                }
            }
        }

        /// <summary>
        /// Tapping needs both units and a known metal.
        /// </summary>
        public bool CanTap { get { return moltenUnits > 0 && moltenMetal != null; } }

        /// <summary>
        /// Matches the local front offset (0, 0, 1) in GetRotatedPos; north-facing furnaces have
        /// their front to the south.
        /// </summary>
        public BlockFacing FrontFacing
        {
            get
            {
                switch (GetRotationY())
                {
                    case 90: return BlockFacing.EAST;
                    case 180: return BlockFacing.NORTH;
                    case 270: return BlockFacing.WEST;
                    default: return BlockFacing.SOUTH;
                }
            }
        }

        /// <summary>
        /// The target sits one block below and one in front of the core. Casting sand is accepted
        /// here only as a channel; otherwise the block still falls through to the general sink
        /// check.
        /// </summary>
        private ILiquidMetalSink GetTapTarget()
        {
            BlockPos target = GetRotatedPos(0, -1, 1);
            BlockEntity entity = Api.World.BlockAccessor.GetBlockEntity(target);
            if (entity is BlockEntityCastingSand castingSand && castingSand.IsChannel)
            {
                return castingSand;
            }
            if (entity is ILiquidMetalSink sink)
            {
                return sink;
            }

            return null;
        }

        /// <summary>
        /// Builds one bit of the pool metal carrying the byproduct content per unit; returns null
        /// when the metal resolves to no bit item.
        /// </summary>
        private ItemStack MakeMetalStack()
        {
            Item item = MetalResolve.BitItem(Api.World, moltenMetal);
            if (item == null) return null;
            var stack = new ItemStack(item, 1);
            ByproductContent.Write(stack, ByproductContent.PerUnit(moltenByproducts, moltenUnits));
            return stack;
        }

        /// <summary>
        /// Both sides run the checks, and the client shows the error messages. The client returns
        /// true once checks pass, while only the server actually pours.
        /// </summary>
        public bool TryTapMoltenMetal(IPlayer byPlayer)
        {
            if (!CanTap) return false;
            ILiquidMetalSink sink = GetTapTarget();
            ItemStack stack = MakeMetalStack();
            if (stack == null) return false;
            if (sink == null)
            {
                if (Api.Side == EnumAppSide.Client)
                {
                    (Api as ICoreClientAPI)?.TriggerIngameError(this, "nocastingsand",
                        Lang.Get("industrialstory:ingameerror-nocastingsand"));
                }
                return false;
            }
            if (!sink.CanReceive(stack))
            {
                if (Api.Side == EnumAppSide.Client)
                {
                    (Api as ICoreClientAPI)?.TriggerIngameError(this, "nomolds",
                        Lang.Get("industrialstory:ingameerror-nomolds"));
                }
                return false;
            }

            if (Api.Side != EnumAppSide.Server) return true;

            // The pour starts at the core's centre.
            sink.BeginFill(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            // Pours in portions of up to 2 units, rebuilding the stack each time. The sink reports
            // the unplaced part back through ref, so 5 units go out as 2, 2 and 1 unless it fills
            // up. A portion with nothing taken ends the pour.
            while (moltenUnits > 0 && sink.CanReceive(MakeMetalStack()))
            {
                int send = Math.Min(2, moltenUnits);
                int unitsToSend = send;
                sink.ReceiveLiquidMetal(MakeMetalStack(), ref unitsToSend, TapTemperature);
                int taken = send - unitsToSend;
                if (taken <= 0) break;

                // The fraction is taken before the subtraction. Pouring 2 of 10 units drains 0.2
                // of each byproduct, so the per-unit content stays the same.
                ByproductContent.Drain(moltenByproducts, (double)taken / moltenUnits);
                moltenUnits -= taken;
            }
            sink.OnPourOver();

            // An empty pool drops its metal so any recipe can start again.
            if (moltenUnits <= 0)
            {
                moltenUnits = 0;
                moltenByproducts.Clear();
                moltenMetal = null;
            }

            Api.World.PlaySoundAt(new AssetLocation("sounds/pourmetal"), Pos, 0.5, byPlayer);
            MarkDirty(false);
            return true;
        }

        /// <summary>
        /// Taps only on a shift-click with a hammer on the front face; otherwise returns false and
        /// the click is not treated as a tap.
        /// </summary>
        public bool OnInteract(IPlayer byPlayer, BlockSelection blockSel)
        {
            ItemStack active = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
            return byPlayer.Entity.Controls.ShiftKey
                && active != null
                && active.Collectible.Tool == EnumTool.Hammer
                && blockSel.Face == FrontFacing
                && TryTapMoltenMetal(byPlayer);
        }

        /// <summary>
        /// Called when the multiblock forms; the full sync lets clients redraw the formed state.
        /// </summary>
        public void OnMultiblockFormed()
        {
            IsFormed = true;
            MarkDirty(true);
        }

        /// <summary>
        /// Resets all furnace state. The molten pool is discarded rather than dropped. On the
        /// server the column is cleared and the stored charge is spilled as items.
        /// </summary>
        public void OnMultiblockDismantled()
        {
            IsFormed = false;
            IsBurning = false;
            furnaceTemperature = 20f;
            extraOxygenRate = 0;
            fuelHoursRemaining = 0;
            batchUnits = 0;
            batchProgressHours = 0;
            moltenUnits = 0;
            moltenByproducts.Clear();
            moltenMetal = null;

            if (Api?.Side == EnumAppSide.Server)
            {
                ClearStackColumn();
                DropCharge();
            }

            MarkDirty(true);
        }

        public void BlowAirInto(IWorldAccessor world, BlockPos pos, float amount, BlockFacing direction)
        {
            if (!IsFormed || !IsBurning) return;

            // Air stacks up to the 2/3 cap; for example, two pushes of 0.5 give 0.667, not 1.0.
            extraOxygenRate = Math.Min(MaxExtraHeatRate, extraOxygenRate + amount);
            MarkDirty();
        }

        public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
        {
            return IsBurning ? 7 : 0;
        }

        /// <summary>
        /// Shows the charge, batch progress, molten pool and temperature. An unformed furnace shows
        /// only a notice.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            if (!IsFormed)
            {
                dsc.AppendLine(Lang.Get("industrialstory:blastfurnace-not-formed"));
                return;
            }

            if (chargeBlocks.Count > 0)
            {
                dsc.AppendLine(Lang.Get("industrialstory:blastfurnace-charge",
                    chargeBlocks.Count, ChargeBlockCapacity, OreUnits, MetalResolve.Name(chargeMetal)));
            }
            else if (legacyLooseItems.Count == 0)
            {
                // "Ready" is shown only when there are neither charge blocks nor legacy loose
                // items.
                dsc.AppendLine(Lang.Get("industrialstory:blastfurnace-ready"));
            }

            if (batchUnits > 0)
            {
                // Progress is shown as a percentage of the batch duration. For example, 0.5 h into
                // a 400-unit batch of 2 h gives 25%.
                int percent = (int)GameMath.Clamp(batchProgressHours / (batchUnits / (float)SmeltUnitsPerHour) * 100f, 0f, 100f);
                dsc.AppendLine(Lang.Get("industrialstory:blastfurnace-smelting", percent));
            }

            if (moltenUnits > 0 && moltenMetal != null)
            {
                dsc.AppendLine(Lang.Get("industrialstory:blastfurnace-molten",
                    moltenUnits, MetalResolve.Name(moltenMetal)));
            }

            if (furnaceTemperature > 25)
            {
                // Hidden near ambient, at 25°C or below.
                dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)furnaceTemperature));
            }
        }

        /// <summary>
        /// Null strings are saved as "" and turned back to null by EmptyToNull. Charge blocks are
        /// keyed "0", "1" and so on in front-to-back order.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            tree.SetInt("chargeDataVersion", ChargeDataVersion);
            tree.SetBool("isFormed", IsFormed);
            tree.SetBool("isBurning", IsBurning);
            tree.SetFloat("furnaceTemperature", furnaceTemperature);
            tree.SetFloat("extraOxygenRate", extraOxygenRate);
            tree.SetString("chargeRecipeCode", chargeRecipeCode ?? "");
            tree.SetString("chargeMetal", chargeMetal ?? "");
            tree.SetInt("chargeUnits", chargeUnits);
            tree.SetFloat("fuelHoursRemaining", fuelHoursRemaining);
            tree.SetInt("batchUnits", batchUnits);
            tree.SetFloat("batchProgressHours", batchProgressHours);
            tree.SetInt("moltenUnits", moltenUnits);
            tree["moltenByproducts"] = ByproductContent.ToTree(moltenByproducts);
            tree.SetString("moltenMetal", moltenMetal ?? "");

            TreeAttribute blocksTree = new TreeAttribute();
            for (int i = 0; i < chargeBlocks.Count; i++)
            {
                TreeAttribute block = new TreeAttribute();
                block.SetString("recipeCode", chargeBlocks[i].RecipeCode ?? "");
                block["oreItems"] = CountsToTree(chargeBlocks[i].OreItems);
                block["fuelItems"] = CountsToTree(chargeBlocks[i].FuelItems);
                block["fluxItems"] = CountsToTree(chargeBlocks[i].FluxItems);
                block["byproducts"] = ByproductContent.ToTree(chargeBlocks[i].Byproducts);
                blocksTree[i.ToString()] = block;
            }
            tree["chargeBlocks"] = blocksTree;
            tree["legacyLooseItems"] = CountsToTree(legacyLooseItems);
        }

        /// <summary>
        /// Restores the synced or saved state. The charge layout is chosen by the saved
        /// chargeDataVersion, and only the server migrates older layouts.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            loadingApi = worldForResolving?.Api;

            bool wasBurning = IsBurning;
            IsFormed = tree.GetBool("isFormed");
            IsBurning = tree.GetBool("isBurning");
            // The client refreshes its sound only when a sync changes IsBurning.
            if (Api?.Side == EnumAppSide.Client && wasBurning != IsBurning) updateSoundState();
            furnaceTemperature = tree.GetFloat("furnaceTemperature", 20f);
            extraOxygenRate = tree.GetFloat("extraOxygenRate", 0f);
            fuelHoursRemaining = tree.GetFloat("fuelHoursRemaining", 0f);
            batchUnits = tree.GetInt("batchUnits", 0);
            batchProgressHours = tree.GetFloat("batchProgressHours", 0f);
            moltenUnits = tree.GetInt("moltenUnits", 0);
            moltenByproducts.Clear();
            foreach ((string metal, double units) in ByproductContent.FromTree(tree["moltenByproducts"] as ITreeAttribute))
                moltenByproducts[metal] = units;
            // Older saves stored one silver amount; it is mapped to the "Ag" byproduct when no
            // byproduct tree exists.
            if (tree["moltenByproducts"] == null && tree.GetDouble("moltenSilverUnits", 0d) > 0)
                moltenByproducts["Ag"] = tree.GetDouble("moltenSilverUnits", 0d);
            moltenMetal = EmptyToNull(tree.GetString("moltenMetal"));

            chargeBlocks.Clear();
            legacyLooseItems.Clear();
            chargeUnits = 0;

            if (tree.GetInt("chargeDataVersion", 0) >= StructuredChargeDataVersion)
            {
                if (tree["chargeBlocks"] is ITreeAttribute blocksTree)
                {
                    // Reads keys "0" to "5" in order; missing keys are skipped, so the remaining
                    // blocks keep their relative order.
                    for (int i = 0; i < ChargeBlockCapacity; i++)
                    {
                        if (blocksTree[i.ToString()] is not ITreeAttribute block) continue;

                        StoredChargeBlock stored = new StoredChargeBlock
                        {
                            RecipeCode = EmptyToNull(block.GetString("recipeCode"))
                        };
                        ReadCounts(block["oreItems"] as ITreeAttribute, stored.OreItems);
                        ReadCounts(block["fuelItems"] as ITreeAttribute, stored.FuelItems);
                        ReadCounts(block["fluxItems"] as ITreeAttribute, stored.FluxItems);
                        foreach ((string metal, double units) in ByproductContent.FromTree(block["byproducts"] as ITreeAttribute))
                            stored.Byproducts[metal] = units;
                        if (block["byproducts"] == null && block.GetDouble("silverUnits", 0d) > 0)
                            stored.Byproducts["Ag"] = block.GetDouble("silverUnits", 0d);

                        // Blocks with no recipe code are not kept.
                        if (stored.RecipeCode != null)
                        {
                            chargeBlocks.Add(stored);
                            // chargeUnits is rebuilt from the registry, adding 0 for unknown
                            // recipes or before the registry resolves.
                            chargeUnits += Registry?.GetRecipeByCode(stored.RecipeCode)?.TotalOreUnits ?? 0;
                        }
                    }
                }

                ReadCounts(tree["legacyLooseItems"] as ITreeAttribute, legacyLooseItems);
            }
            else if ((Api ?? loadingApi)?.Side == EnumAppSide.Server)
            {
                // One-time migration from the older charge layout.
                MigrateLegacyCharge(tree);
            }
            else
            {
                // The client keeps the saved identity fields as they are and returns before
                // UpdateChargeIdentity, so ChargeRecipe and the block info use these values.
                chargeRecipeCode = EmptyToNull(tree.GetString("chargeRecipeCode"));
                chargeMetal = EmptyToNull(tree.GetString("chargeMetal"));
                chargeUnits = tree.GetInt("chargeUnits", 0);
                return;
            }

            UpdateChargeIdentity();
        }

        /// <summary>
        /// Rebuilds charge blocks from an older flat layout. It uses the saved recipe, or "pigiron"
        /// when that is unknown, and pools ore, one fuel code and lime flux. As many full blocks as
        /// fit are stored, and anything left over becomes legacy loose items.
        /// </summary>
        private void MigrateLegacyCharge(ITreeAttribute tree)
        {
            Dictionary<string, int> oreItems = new Dictionary<string, int>(StringComparer.Ordinal);
            ReadCounts(tree["oreItems"] as ITreeAttribute, oreItems);

            int fuelCount = tree.GetInt("fuelCount", 0);
            int fluxCount = tree.GetInt("fluxCount", 0);
            string fuelCode = EmptyToNull(tree.GetString("fuelCode"));
            string recipeCode = EmptyToNull(tree.GetString("chargeRecipeCode"));
            BlastFurnaceRecipe recipe = Registry?.GetRecipeByCode(recipeCode) ?? Registry?.GetRecipeByCode("pigiron");

            if (recipe != null)
            {
                Dictionary<string, int> remaining = new Dictionary<string, int>(oreItems, StringComparer.Ordinal);
                if (fuelCode != null) remaining[fuelCode] = fuelCount;
                // Flux is keyed as "game:lime" even at a count of 0; the loop below skips zero
                // counts.
                remaining["game:lime"] = fluxCount;

                while (chargeBlocks.Count < ChargeBlockCapacity && recipe.TryAllocate(remaining, out var allocation))
                {
                    chargeBlocks.Add(new StoredChargeBlock(recipe.Code, allocation));
                    chargeUnits += recipe.TotalOreUnits;
                    SubtractAllocation(remaining, allocation.OreItems);
                    SubtractAllocation(remaining, allocation.FuelItems);
                    SubtractAllocation(remaining, allocation.FluxItems);
                }

                foreach ((string code, int count) in remaining) if (count > 0) legacyLooseItems[code] = count;
            }
            else
            {
                // With no usable recipe, everything saved goes straight to the loose items.
                foreach ((string code, int count) in oreItems) legacyLooseItems[code] = count;
                if (fuelCount > 0 && fuelCode != null) legacyLooseItems[fuelCode] = fuelCount;
                if (fluxCount > 0) legacyLooseItems["game:lime"] = fluxCount;
            }

            // A running batch from the old layout is dropped and restarts under the new one.
            batchUnits = 0;
            batchProgressHours = 0f;
        }

        private static TreeAttribute CountsToTree(Dictionary<string, int> counts)
        {
            TreeAttribute tree = new TreeAttribute();
            foreach ((string code, int count) in counts)
            {
                tree.SetInt(code, count);
            }
            return tree;
        }

        /// <summary>
        /// Adds positive counts into the target map, which is not cleared first; zero and negative
        /// counts are skipped.
        /// </summary>
        private static void ReadCounts(ITreeAttribute tree, Dictionary<string, int> counts)
        {
            if (tree == null) return;

            foreach (var entry in tree)
            {
                int count = tree.GetInt(entry.Key);
                if (count > 0) counts[entry.Key] = count;
            }
        }

        private static string EmptyToNull(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Releases the client sound when the block is removed.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            stopSound();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            // Releases the client sound when the chunk unloads.
            stopSound();
        }

        // One stacked charge block: the items of a single recipe's cost.
        private sealed class StoredChargeBlock
        {
            /// <summary>
            /// Null for blocks loaded without a code, which FromTreeAttributes then drops.
            /// </summary>
            public string RecipeCode;
            public readonly Dictionary<string, int> OreItems = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> FuelItems = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> FluxItems = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> Byproducts = new Dictionary<string, double>(StringComparer.Ordinal);

            /// <summary>
            /// Used when loading, where the maps are filled afterwards.
            /// </summary>
            public StoredChargeBlock() { }

            /// <summary>
            /// Copies the allocation's counts into the block's own maps and adds the byproduct
            /// totals with a factor of 1.
            /// </summary>
            public StoredChargeBlock(string recipeCode, BlastFurnaceChargeAllocation allocation, IReadOnlyDictionary<string, double> byproducts = null)
            {
                RecipeCode = recipeCode;
                CopyCounts(allocation.OreItems, OreItems);
                CopyCounts(allocation.FuelItems, FuelItems);
                CopyCounts(allocation.FluxItems, FluxItems);
                if (byproducts != null) ByproductContent.Add(Byproducts, byproducts, 1);
            }

            /// <summary>
            /// Total fuel items across all fuel codes in this block.
            /// </summary>
            public int FuelCount
            {
                get
                {
                    int total = 0;
                    foreach (int count in FuelItems.Values) total += count;
                    return total;
                }
            }

            // Deterministic: always burns the ordinally first fuel code with stock left.
            public bool ConsumeOneFuel()
            {
                string first = null;
                foreach (string code in FuelItems.Keys)
                {
                    if (FuelItems[code] <= 0) continue;
                    if (first == null || string.CompareOrdinal(code, first) < 0) first = code;
                }
                if (first == null) return false;

                // A code is removed once its last item is used, so no zero entries remain. For
                // example, with {"b": 2, "a": 1}, "a" goes first and is removed, then "b" drops
                // from 2 to 1.
                if (FuelItems[first] == 1) FuelItems.Remove(first);
                else FuelItems[first]--;
                return true;
            }

            private static void CopyCounts(Dictionary<string, int> source, Dictionary<string, int> target)
            {
                // Overwrites on matching codes, so the target ends up matching the source for
                // every code it contains.
                foreach ((string code, int count) in source) target[code] = count;
            }
        }
    }
}
