/*
 * Holds a heap of items that is heated from outside through ReceiveHeat and, depending on what was
 * loaded, roasts items in place, smelts them into a pool of molten metal units with tracked
 * byproducts, or melts pig iron ingots and then converts them to rough wrought iron after a
 * further hold. The first accepted item fixes the heap's category, and it returns to Empty only
 * when solid contents, molten units and molten ingots are all gone. Temperature rises with each
 * heat delivery and falls on a three-second server tick only when no heat arrived since the
 * previous tick. State travels through tree attributes, and the client then bumps ContentsVersion
 * and redraws, either through chunk tesselation or the registered renderer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    public partial class BlockEntityHearthHeap : BlockEntity
    {
        /// <summary>
        /// Capacity per category; the puddle cap counts solid pig iron plus already molten ingots
        /// together.
        /// </summary>
        public const int MaxRoastables = 24;
        public const int MaxSmeltables = 20;
        public const int MaxPuddleIngots = 8;
        /// <summary>
        /// Compared against hours of heat accumulated per item, not wall-clock time.
        /// </summary>
        public const float RoastHours = 8f;
        public const float SmeltHours = 8f;
        public const float PigIronMeltHours = 2f;
        public const float PuddleConversionHours = 10f;
        /// <summary>
        /// Each heat hour adds 500 degrees, so 0.5 hours of heat adds 250, capped at 1400.
        /// </summary>
        public const int MaxItemTemperature = 1400;
        public const int ItemTemperatureGainPerHour = 500;
        /// <summary>
        /// Degrees lost per in-game hour during cooling ticks.
        /// </summary>
        private const float CoolPerHour = 500f;
        private const float RecessY = -0.25f;
        /// <summary>
        /// IsPigIron compares the full collectible code string against this value.
        /// </summary>
        public const string PigIronCode = "industrialstory:ingot-pigiron";
        public const string RoughWroughtIronCode = "industrialstory:ingot-roughwroughtiron";

        /// <summary>
        /// contents and progress are parallel lists: every add or remove on one is matched on the
        /// other, so progress[i] always belongs to contents[i].
        /// </summary>
        private readonly List<ItemStack> contents = new List<ItemStack>();
        private readonly List<float> progress = new List<float>();
        /// <summary>
        /// Byproduct amounts gathered from smelted items; draining removes them in proportion to
        /// the units tapped.
        /// </summary>
        private readonly Dictionary<string, double> moltenByproducts =
            new Dictionary<string, double>(StringComparer.Ordinal);
        private HearthSlotCategory category;
        /// <summary>
        /// Set by the first smeltable's output metal, or to "pigiron" in puddle mode; CanAccept
        /// refuses smeltables yielding a different metal.
        /// </summary>
        private string moltenMetal;
        private int moltenUnits;
        /// <summary>
        /// Pig iron ingots already melted; they count against MaxPuddleIngots and return as solid
        /// ingots if the heap is broken.
        /// </summary>
        private int moltenIngots;
        /// <summary>
        /// Hours accumulated only once no solid pig iron remains; reaching PuddleConversionHours
        /// turns the molten ingots into rough wrought iron.
        /// </summary>
        private float puddleHours;
        private float temperature;
        /// <summary>
        /// Set by ReceiveHeat so the next cool tick skips cooling and only restarts its clock.
        /// </summary>
        private bool heatedSinceCoolTick;
        /// <summary>
        /// Negative means no cool tick has run yet; this field is not saved, so the first tick
        /// after loading cools by nothing.
        /// </summary>
        private double lastCoolHours = -1d;

        public int Count => contents.Count;
        public HearthSlotCategory Category => category;
        /// <summary>
        /// Only smelted metal can be tapped; molten pig iron in puddle mode cannot.
        /// </summary>
        public bool HasTappableMetal => category == HearthSlotCategory.Smelt && moltenUnits > 0;
        public string MoltenMetalType => moltenMetal;
        public int MoltenUnits => moltenUnits;
        public IReadOnlyDictionary<string, double> MoltenByproducts => moltenByproducts;
        public bool HasMoltenRender => moltenUnits > 0 || moltenIngots > 0;
        public string MoltenRenderMetal => moltenMetal;
        public float RenderTemperature => temperature;
        /// <summary>
        /// At 450 degrees or more, OnTesselation adds no meshes and drawing is left to the heap
        /// renderer.
        /// </summary>
        public bool UseHotRenderer => temperature >= 450f;
        /// <summary>
        /// Incremented on the client each time synced state is applied in FromTreeAttributes.
        /// </summary>
        public int ContentsVersion { get; private set; }

        /// <summary>
        /// Skips null entries and unresolved stacks, which FromTreeAttributes can leave in the
        /// list.
        /// </summary>
        public ItemStack FirstContentStack
        {
            get
            {
                foreach (ItemStack stack in contents)
                    if (stack?.Collectible != null) return stack;
                return null;
            }
        }

        private ICoreClientAPI capi;
        private HearthHeapRenderer heapRenderer;

        /// <summary>
        /// The server registers the cooling tick every 3000 ms; the client registers the heap
        /// renderer in the Opaque stage. capi is null on the server.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            capi = api as ICoreClientAPI;
            if (api.Side == EnumAppSide.Server)
                RegisterGameTickListener(OnServerTick, 3000);
            else
                capi.Event.RegisterRenderer(
                    heapRenderer = new HearthHeapRenderer(this, capi),
                    EnumRenderStage.Opaque,
                    "hearthheap");
        }

        /// <summary>
        /// Yields null if the mod system or its registry is unavailable or the stack has no reverb
        /// recipe.
        /// </summary>
        private SmallSmelterRecipe GetReverbRecipe(ItemStack stack) =>
            Api?.ModLoader?.GetModSystem<IndustrialStoryModSystem>(true)?.SmelterRecipeRegistry
                ?.GetReverbRecipe(stack);

        public static bool IsPigIron(ItemStack stack) =>
            stack?.Collectible?.Code?.ToString() == PigIronCode;

        /// <summary>
        /// Check order decides overlaps: anything with a reverb recipe smelts even if it could also
        /// roast, and pig iron puddles before the roast check runs. Empty means the stack is not
        /// accepted.
        /// </summary>
        public HearthSlotCategory Classify(ItemStack stack)
        {
            if (GetReverbRecipe(stack) != null) return HearthSlotCategory.Smelt;
            if (IsPigIron(stack)) return HearthSlotCategory.Puddle;
            if (IsRoastable(Api.World, stack)) return HearthSlotCategory.Roast;
            return HearthSlotCategory.Empty;
        }

        public bool CanAccept(ItemStack stack)
        {
            var cls = Classify(stack);
            if (cls == HearthSlotCategory.Empty) return false;
            // A heap already in one category refuses items of any other category.
            if (category != HearthSlotCategory.Empty && category != cls) return false;
            switch (cls)
            {
                case HearthSlotCategory.Roast:
                    return contents.Count < MaxRoastables;
                case HearthSlotCategory.Smelt:
                    var recipe = GetReverbRecipe(stack);
                    // recipe cannot be null here, since Classify returned Smelt only because a
                    // recipe was found.
                    string metal = recipe.GetOutputMetal(stack, Api);
                    if (moltenMetal != null && metal != moltenMetal) return false;
                    return contents.Count < MaxSmeltables;
                case HearthSlotCategory.Puddle:
                    // After conversion the contents hold rough wrought iron, so new pig iron is
                    // refused until those are taken out.
                    foreach (var content in contents)
                        if (!IsPigIron(content)) return false;
                    // For example 3 solid and 4 molten ingots make 7, below 8, so one more is
                    // accepted.
                    return contents.Count + moltenIngots < MaxPuddleIngots;
                default: return false;
            }
        }

        /// <summary>
        /// Returns how many items were moved, so the caller removes that many from its stack; each
        /// one is stored as its own size-1 clone with zero progress.
        /// </summary>
        public int TryAddProcessable(ItemStack stack, int quantity = 1)
        {
            if (stack == null || quantity <= 0 || !CanAccept(stack)) return 0;

            var cls = Classify(stack);
            // Remaining room per category, e.g. smelting with 17 items leaves 3, so a request for
            // 10 from a stack of 6 moves 3.
            int limit = cls switch
            {
                HearthSlotCategory.Roast => MaxRoastables - contents.Count,
                HearthSlotCategory.Smelt => MaxSmeltables - contents.Count,
                HearthSlotCategory.Puddle => MaxPuddleIngots - contents.Count - moltenIngots,
                _ => 0,
            };
            int moved = Math.Min(quantity, Math.Min(stack.StackSize, limit));
            if (moved <= 0) return 0;

            // The first accepted item fixes the category until ResetIfEmpty clears it.
            if (category == HearthSlotCategory.Empty) category = cls;
            if (cls == HearthSlotCategory.Smelt && moltenMetal == null)
                moltenMetal = GetReverbRecipe(stack).GetOutputMetal(stack, Api);
            if (cls == HearthSlotCategory.Puddle) moltenMetal = "pigiron";
            for (int i = 0; i < moved; i++)
            {
                var copy = stack.Clone();
                copy.StackSize = 1;
                contents.Add(copy);
                progress.Add(0f);
            }

            Api.World.PlaySoundAt(
                new AssetLocation("game:sounds/player/build"),
                Pos, 0, null);
            // Redraw on the client because the visible contents changed.
            MarkDirty(true);
            return moved;
        }

        /// <summary>
        /// Removes the most recently added item, keeping progress aligned, and gives it the heap's
        /// temperature when above 20 degrees.
        /// </summary>
        public ItemStack TakeItem()
        {
            int last = contents.Count - 1;
            if (last < 0) return null;
            var taken = contents[last];
            contents.RemoveAt(last);
            progress.RemoveAt(last);
            if (temperature > 20f)
                taken.Collectible.SetTemperature(Api.World, taken, temperature, true);
            // Taking the last item with nothing molten returns the heap to Empty.
            ResetIfEmpty();
            MarkDirty(true);
            return taken;
        }

        /// <summary>
        /// Byproducts are scaled by the drained fraction before moltenUnits shrinks, since the
        /// fraction needs the old total: draining 25 of 100 units removes a quarter of each
        /// byproduct.
        /// </summary>
        public int DrainMoltenUnits(int max)
        {
            if (!HasTappableMetal || max <= 0) return 0;
            int drained = Math.Min(max, moltenUnits);
            ByproductContent.Drain(moltenByproducts, (double)drained / moltenUnits);
            moltenUnits -= drained;
            ResetIfEmpty();
            MarkDirty();
            return drained;
        }

        /// <summary>
        /// Clears mode and molten state only when no solid item, molten unit or molten ingot
        /// remains.
        /// </summary>
        private void ResetIfEmpty()
        {
            if (contents.Count > 0 || moltenUnits > 0 || moltenIngots > 0) return;
            category = HearthSlotCategory.Empty;
            moltenMetal = null;
            moltenUnits = 0;
            moltenByproducts.Clear();
            moltenIngots = 0;
            puddleHours = 0f;
        }

        /// <summary>
        /// Runs only on the server. Temperature rises first, so the advance methods compare against
        /// the heated value; Empty and Roast heaps both go to AdvanceRoasting.
        /// </summary>
        public void ReceiveHeat(float hoursHeatReceived)
        {
            if (hoursHeatReceived <= 0f || Api.Side != EnumAppSide.Server) return;
            heatedSinceCoolTick = true;
            temperature = Math.Min(
                MaxItemTemperature,
                temperature + hoursHeatReceived * ItemTemperatureGainPerHour);
            bool changed = category switch
            {
                HearthSlotCategory.Smelt => AdvanceSmelting(hoursHeatReceived),
                HearthSlotCategory.Puddle => AdvancePuddling(hoursHeatReceived),
                _ => AdvanceRoasting(hoursHeatReceived),
            };
            // Always marks dirty so temperature syncs, requesting a client redraw only when items
            // changed.
            MarkDirty(changed);
        }

        /// <summary>
        /// An item gains progress only while the heap is at or above its roast threshold, which is
        /// 0 for items without high-temperature roast properties; at 8 hours it is replaced by its
        /// roasted form and its progress reset.
        /// </summary>
        private bool AdvanceRoasting(float hours)
        {
            bool changed = false;
            for (int i = 0; i < contents.Count; i++)
            {
                if (!IsRoastable(Api.World, contents[i])) continue;
                float threshold = HighTemperatureRoastProperties.TryResolve(
                    Api.World, contents[i], out var roast) ? roast.Temperature : 0f;
                // Too cold means no gain, but the progress already made is kept.
                if (temperature < threshold) continue;
                progress[i] += hours;
                if (progress[i] < RoastHours) continue;
                contents[i] = Roast(Api.World, contents[i]);
                progress[i] = 0f;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift items that are yet to be checked. Each item
        /// that reaches 8 hours adds its metal units and byproducts to the pool and leaves the
        /// lists.
        /// </summary>
        private bool AdvanceSmelting(float hours)
        {
            bool changed = false;
            for (int i = contents.Count - 1; i >= 0; i--)
            {
                progress[i] += hours;
                if (progress[i] < SmeltHours) continue;
                var recipe = GetReverbRecipe(contents[i]);
                if (recipe != null)
                    ByproductContent.Add(moltenByproducts, ByproductContent.Read(contents[i]), recipe.GetMetalUnits(contents[i], Api));
                // An item whose recipe no longer resolves is still removed, adding zero units.
                moltenUnits += recipe?.GetMetalUnits(contents[i], Api) ?? 0;
                contents.RemoveAt(i);
                progress.RemoveAt(i);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// First melts each solid pig iron after 2 heat hours into a molten ingot, then, once none
        /// is left solid, accumulates conversion hours until the molten ingots become rough wrought
        /// iron.
        /// </summary>
        private bool AdvancePuddling(float hours)
        {
            bool changed = false;
            bool advancedFront = false;
            float overflow = 0f;
            for (int i = contents.Count - 1; i >= 0; i--)
            {
                if (!IsPigIron(contents[i])) continue;
                advancedFront = true;
                progress[i] += hours;
                if (progress[i] < PigIronMeltHours) continue;
                // Keeps the largest excess past melting: progress 1.5 plus 1 hour gives 2.5, so
                // 0.5 hours carry into the conversion clock.
                overflow = Math.Max(overflow, progress[i] - PigIronMeltHours);
                contents.RemoveAt(i);
                progress.RemoveAt(i);
                moltenIngots++;
                changed = true;
            }
            if (moltenIngots > 0 && moltenMetal == null) moltenMetal = "pigiron";

            bool hasSolidPigIron = false;
            foreach (var content in contents)
                if (IsPigIron(content)) { hasSolidPigIron = true; break; }

            if (moltenIngots > 0 && !hasSolidPigIron)
            {
                // If pig iron advanced during this call, only its overflow counts toward
                // conversion; otherwise the full delivered hours do.
                puddleHours += advancedFront ? overflow : hours;
                if (puddleHours >= PuddleConversionHours)
                {
                    var rough = Api.World.GetItem(new AssetLocation(RoughWroughtIronCode));
                    if (rough == null)
                    {
                        Api.Logger.Warning(
                            "[IndustrialStory] Missing item {0}; puddled pig iron stays molten",
                            RoughWroughtIronCode);
                        // Holds the clock at the threshold so conversion is attempted again on
                        // every later heat delivery.
                        puddleHours = PuddleConversionHours;
                        return changed;
                    }
                    // Each molten ingot becomes one rough wrought iron item; these are not pig
                    // iron, so later puddling passes skip them.
                    for (int i = 0; i < moltenIngots; i++)
                    {
                        contents.Add(new ItemStack(rough, 1));
                        progress.Add(0f);
                    }
                    moltenIngots = 0;
                    puddleHours = 0f;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// The tick's own dt is ignored; cooling follows calendar hours, so it tracks in-game time.
        /// </summary>
        private void OnServerTick(float dt)
        {
            CoolTick(Api.World.Calendar.TotalHours);
        }

        /// <summary>
        /// Cooling needs a full tick interval without heat: 1 in-game hour since the last tick
        /// removes 500 degrees, never going below 0.
        /// </summary>
        private void CoolTick(double now)
        {
            // Heat arrived during this interval, so only the clock restarts and no cooling
            // happens.
            if (heatedSinceCoolTick)
            {
                heatedSinceCoolTick = false;
                lastCoolHours = now;
                return;
            }
            if (temperature <= 0f)
            {
                lastCoolHours = now;
                return;
            }
            float dt = lastCoolHours < 0d ? 0f : (float)(now - lastCoolHours);
            lastCoolHours = now;
            if (dt <= 0f) return;
            temperature = Math.Max(
                0f,
                temperature - CoolPerHour * dt);
            MarkDirty();
        }

        /// <summary>
        /// Lets callers run one cooling step at an explicit calendar time.
        /// </summary>
        public void RunCoolTickForChecks(double atTotalHours) => CoolTick(atTotalHours);

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // HearthHeapRenderer (Opaque stage) owns this dynamic content.
            if (capi == null || contents.Count == 0) return false;
            // When hot, no meshes are added here because the heap renderer draws the contents.
            if (UseHotRenderer) return true;
            foreach (var mesh in BuildContentsMeshes())
                mesher.AddMeshData(mesh);
            return true;
        }

        /// <summary>
        /// Items and their progress are stored as item0, prog0 and so on up to count; the category
        /// is stored as its integer value.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("count", contents.Count);
            for (int i = 0; i < contents.Count; i++)
            {
                tree.SetItemstack("item" + i, contents[i]);
                tree.SetFloat("prog" + i, progress[i]);
            }
            tree.SetInt("category", (int)category);
            if (moltenMetal != null) tree.SetString("moltenMetal", moltenMetal);
            tree.SetInt("moltenUnits", moltenUnits);
            tree["moltenByproducts"] = ByproductContent.ToTree(moltenByproducts);
            tree.SetInt("moltenIngots", moltenIngots);
            tree.SetFloat("puddleHours", puddleHours);
            tree.SetFloat("temperature", temperature);
        }

        /// <summary>
        /// Rebuilds both parallel lists together, keeping any stack that fails to load as null so
        /// indices stay aligned with progress.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolve)
        {
            base.FromTreeAttributes(tree, worldForResolve);

            contents.Clear();
            progress.Clear();
            int count = tree.GetInt("count", 0);
            for (int i = 0; i < count; i++)
            {
                var stack = tree.GetItemstack("item" + i);
                stack?.ResolveBlockOrItem(worldForResolve);
                contents.Add(stack);
                progress.Add(tree.GetFloat("prog" + i, 0f));
            }
            category = (HearthSlotCategory)tree.GetInt("category", (int)HearthSlotCategory.Empty);
            // Contents saved under an Empty category are treated as roasting.
            if (category == HearthSlotCategory.Empty && contents.Count > 0)
                category = HearthSlotCategory.Roast;
            moltenMetal = tree.GetString("moltenMetal");
            moltenUnits = tree.GetInt("moltenUnits", 0);
            moltenByproducts.Clear();
            foreach (var kv in ByproductContent.FromTree(tree["moltenByproducts"] as ITreeAttribute))
                moltenByproducts[kv.Key] = kv.Value;
            moltenIngots = tree.GetInt("moltenIngots", 0);
            puddleHours = tree.GetFloat("puddleHours", 0f);
            temperature = tree.GetFloat("temperature", 0f);
            // Only the client bumps ContentsVersion and requests a redraw after applying synced
            // state.
            if (capi != null)
            {
                ContentsVersion++;
                MarkDirty(true);
            }
        }

        /// <summary>
        /// Server only. Solid items and molten metal drop with the heap temperature when above 20
        /// degrees; molten ingots drop as plain pig iron ingots.
        /// </summary>
        public void DropContents()
        {
            if (Api.Side != EnumAppSide.Server) return;
            var spawnPos = Pos.ToVec3d().Add(0.5, 0.1, 0.5);
            foreach (var stack in contents)
            {
                if (stack == null) continue;
                var drop = stack.Clone();
                if (temperature > 20f)
                    drop.Collectible.SetTemperature(Api.World, drop, temperature, true);
                Api.World.SpawnItemEntity(drop, spawnPos);
            }
            if (moltenUnits > 0 && moltenMetal != null)
            {
                var bit = MetalResolve.BitItem(Api.World, moltenMetal);
                // Rounds up to one bit per 5 units: 12 units give (12+4)/5 = 3 bits.
                int drops = (moltenUnits + 4) / 5;
                if (bit != null && drops > 0)
                {
                    var drop = new ItemStack(bit, drops);
                    // Byproducts are written per unit of molten metal onto the dropped bits.
                    ByproductContent.Write(drop,
                        ByproductContent.PerUnit(moltenByproducts, moltenUnits));
                    if (temperature > 20f)
                        drop.Collectible.SetTemperature(Api.World, drop, temperature, true);
                    Api.World.SpawnItemEntity(drop, spawnPos);
                }
            }
            if (moltenIngots > 0)
            {
                var pig = Api.World.GetItem(new AssetLocation(PigIronCode));
                if (pig != null)
                    Api.World.SpawnItemEntity(new ItemStack(pig, moltenIngots), spawnPos);
            }
            // Counters are cleared before ResetIfEmpty so its empty check passes and the mode is
            // reset.
            contents.Clear();
            progress.Clear();
            moltenUnits = 0;
            moltenIngots = 0;
            ResetIfEmpty();
        }

        /// <summary>
        /// On the client the renderer is unregistered and disposed once; the null check stops a
        /// second release.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            if (heapRenderer != null)
            {
                capi?.Event.UnregisterRenderer(heapRenderer, EnumRenderStage.Opaque);
                heapRenderer.Dispose();
                heapRenderer = null;
            }
        }

        /// <summary>
        /// Unloading releases the renderer in the same way as removal.
        /// </summary>
        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            if (heapRenderer != null)
            {
                capi?.Event.UnregisterRenderer(heapRenderer, EnumRenderStage.Opaque);
                heapRenderer.Dispose();
                heapRenderer = null;
            }
        }

        /// <summary>
        /// Groups contents by collectible, naming each group by its first stack, then appends
        /// molten ingots, molten units, the temperature and one progress line for the current
        /// category.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            var stacks = new List<ItemStack>();
            var counts = new List<int>();
            foreach (var st in contents)
            {
                if (st?.Collectible == null) continue;
                int idx = stacks.FindIndex(u => u.Collectible == st.Collectible);
                if (idx < 0) { stacks.Add(st); counts.Add(1); }
                else counts[idx]++;
            }
            var parts = new List<string>();
            for (int i = 0; i < stacks.Count; i++)
                parts.Add($"{counts[i]}x {stacks[i].GetName()}");
            if (moltenIngots > 0)
                parts.Add(Lang.Get("industrialstory:hearthheap-moltenpig", moltenIngots));
            if (moltenUnits > 0)
                parts.Add(Lang.Get("industrialstory:hearthheap-molten",
                    moltenUnits, MetalResolve.Name(moltenMetal)));
            if (parts.Count == 0) return;

            string line = string.Join(", ", parts);
            // The temperature is shown only when its integer part is above zero.
            if ((int)temperature > 0)
                line += Lang.Get(" ({0}°C)", (int)temperature);
            dsc.AppendLine(line);

            switch (category)
            {
                case HearthSlotCategory.Smelt:
                    AppendMinProgress(dsc, "industrialstory:hearthheap-smelting", SmeltHours, true);
                    break;
                case HearthSlotCategory.Puddle:
                    bool hasPigIron = false;
                    foreach (var content in contents)
                        if (IsPigIron(content)) { hasPigIron = true; break; }
                    if (hasPigIron)
                        AppendMinProgress(dsc, "industrialstory:hearthheap-meltingpig", PigIronMeltHours, false);
                    else if (moltenIngots > 0)
                        dsc.AppendLine(Lang.Get(
                            "industrialstory:hearthheap-puddling",
                            (int)GameMath.Clamp(puddleHours / PuddleConversionHours * 100f, 0f, 100f)));
                    break;
                default:
                    // The percentage shows the slowest roastable item.
                    float minRoast = float.MaxValue;
                    int roastables = 0;
                    for (int i = 0; i < contents.Count; i++)
                    {
                        if (!IsRoastable(Api.World, contents[i])) continue;
                        roastables++;
                        minRoast = Math.Min(minRoast, progress[i]);
                    }
                    if (roastables > 0)
                        dsc.AppendLine(Lang.Get("industrialstory:hearthheap-roasting",
                            (int)GameMath.Clamp(minRoast / RoastHours * 100f, 0f, 100f)));
                    break;
            }
        }

        /// <summary>
        /// Reports the lowest progress among counted items as a clamped percentage, e.g. a minimum
        /// of 2 of 8 hours shows 25; when alwaysCount is false only pig iron counts.
        /// </summary>
        private void AppendMinProgress(StringBuilder dsc, string langKey,
            float totalHours, bool alwaysCount)
        {
            float min = float.MaxValue;
            int count = 0;
            for (int i = 0; i < contents.Count; i++)
            {
                if (!alwaysCount && !IsPigIron(contents[i])) continue;
                count++;
                min = Math.Min(min, progress[i]);
            }
            if (count > 0)
                dsc.AppendLine(Lang.Get(
                    langKey,
                    (int)GameMath.Clamp(min / totalHours * 100f, 0f, 100f)));
        }

        /// <summary>
        /// A stack qualifies through high-temperature roast properties, an explicit heapRoastable
        /// attribute, or combustible properties with a plain smelt output that needs no container.
        /// </summary>
        public static bool IsRoastable(
            IWorldAccessor world, ItemStack stack)
        {
            var obj = stack?.Collectible;
            if (obj == null)
                return false;
            if (HighTemperatureRoastProperties.TryResolve(world, stack, out _))
                return true;
            if (obj.Attributes?["heapRoastable"].AsBool(false) == true)
                return true;
            var combustible = obj.GetCombustibleProperties(world, stack, null);
            return combustible?.SmeltedStack != null
                && !combustible.RequiresContainer
                && combustible.SmeltingType == EnumSmeltType.Smelt;
        }

        /// <summary>
        /// Output count is the input size divided by the ratio, but at least 1, so a size-1 heap
        /// item with ratio 2 still yields one; byproducts move in proportion to the two stack
        /// sizes.
        /// </summary>
        private static ItemStack Roast(
            IWorldAccessor world, ItemStack rawStack)
        {
            if (HighTemperatureRoastProperties.TryResolve(
                world, rawStack, out var roast))
            {
                var roasted = roast.Output.Clone();
                roasted.StackSize = Math.Max(1, rawStack.StackSize / roast.Ratio);
                ByproductContent.Transfer(
                    rawStack, roasted, rawStack.StackSize, roasted.StackSize);
                return roasted;
            }
            var properties =
                rawStack.Collectible.GetCombustibleProperties(
                    world, rawStack, null);
            var output = properties?.SmeltedStack?.ResolvedItemstack;
            // Without a resolvable output the raw stack is returned unchanged.
            if (output == null) return rawStack;
            var result = output.Clone();
            result.StackSize = Math.Max(
                1, rawStack.StackSize /
                Math.Max(1, properties.SmeltedRatio));
            ByproductContent.Transfer(
                rawStack, result, rawStack.StackSize, result.StackSize);
            return result;
        }

        /// <summary>
        /// Maps shape texture codes to block atlas positions for a displayed item or block: first
        /// its own texture for the code, then its "all" texture, then the shape's texture map, then
        /// the code itself as a path.
        /// </summary>
        private class DisplayItemTextureSource : ITexPositionSource
        {
            private readonly ICoreClientAPI capi;
            private readonly CollectibleObject obj;
            private readonly Shape shape;

            public DisplayItemTextureSource(
                ICoreClientAPI capi,
                CollectibleObject obj,
                Shape shape)
            {
                this.capi = capi;
                this.obj = obj;
                this.shape = shape;
            }

            /// <summary>
            /// Sizes come from the block texture atlas, where every position here is looked up.
            /// </summary>
            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

            public TextureAtlasPosition this[string textureCode]
            {
                get
                {
                    IDictionary<string, CompositeTexture> textures =
                        (obj as Item)?.Textures
                        ?? (obj as Block)?.Textures;
                    AssetLocation texturePath = null;
                    if (textures != null
                        && textures.TryGetValue(
                            textureCode, out var composite))
                        texturePath = composite.Baked?.BakedName;
                    if (texturePath == null && textures != null
                        && textures.TryGetValue("all", out composite))
                        texturePath = composite.Baked?.BakedName;
                    if (texturePath == null)
                        shape?.Textures?.TryGetValue(
                            textureCode, out texturePath);
                    if (texturePath == null)
                        texturePath = new AssetLocation(textureCode);
                    var position = capi.BlockTextureAtlas[texturePath];
                    // Textures not yet in the atlas are inserted on demand; if that still fails,
                    // the unknown texture is used.
                    if (position == null)
                        capi.BlockTextureAtlas.GetOrInsertTexture(
                            texturePath, out _, out position, null);
                    return position
                        ?? capi.BlockTextureAtlas.UnknownTexturePosition;
                }
            }
        }

    }
}
