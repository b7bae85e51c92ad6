/*
 * Wires the mod into the game. On both sides it registers its block, entity, item and behavior
 * classes and three network channels. The server applies Harmony patches, loads every recipe
 * registry in AssetsFinalize and, through PlayerNowPlaying handlers, sends each joining player
 * packets holding the recipe JSON. The client rebuilds its registries from those packets. After
 * each sync it attaches handbook behaviors to the collectibles the recipes involve. The client
 * cannot fill its smelter, bloomery, retort, distillation, blast furnace and alloy registries from
 * local assets, so those stay null until their packet arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using HarmonyLib;
using IndustrialStory.Apparatus.Reaction;


namespace IndustrialStory;

public class IndustrialStoryModSystem : ModSystem
{
    /// <summary>
    /// Assigned in Start; it remains null until then.
    /// </summary>
    ICoreAPI api;
    /// <summary>
    /// Channel names must match on both sides: Start registers the channels, and StartServerSide
    /// and StartClientSide look them up by the same strings.
    /// </summary>
    const string ApparatusChannel = "industrialstoryapparatus";

    /// <summary>
    /// Set on the server in AssetsFinalize and replaced on the client by each sync packet; null
    /// before either happens.
    /// </summary>
    public SmallSmelterRecipeRegistry? SmelterRecipeRegistry { get; private set; }
    public SmallSmelterRecipeRegistry? BloomeryRecipeRegistry { get; private set; }
    public SmallSmelterRecipeRegistry? RetortRecipeRegistry { get; private set; }
    public SmallSmelterRecipeRegistry? DistillationRecipeRegistry { get; private set; }
    public BlastFurnaceRecipeRegistry? BlastFurnaceRecipeRegistry { get; private set; }
    const string SmelterChannel = "industrialstorysmelter";
    const string MachineChannel = "industrialstorymachines";
    /// <summary>
    /// Starts as an empty packet. The server replaces it in AssetsFinalize, and that one instance
    /// is then sent to every joining player.
    /// </summary>
    IndustrialMachines.IndustrialMachineRecipeSyncPacket machineRecipes = new();
    public CrucibleAlloyRecipeRegistry? CrucibleAlloyRegistry { get; private set; }
    public PlateGlassRecipeRegistry? PlateGlassRegistry { get; private set; }

    const string HarmonyId = "industrialstory";
    Harmony harmony;

    public override void StartPre(ICoreAPI api)
    {
        base.StartPre(api);
        // Before the game resolves its recipes; server and client share one process, so the patches are applied once.
        if (!Harmony.HasAnyPatches(HarmonyId))
        {
            harmony = new Harmony(HarmonyId);
            // Applies every Harmony patch class found in this assembly under the shared id, so
            // HasAnyPatches returns true for any later instance.
            harmony.PatchAll(typeof(IndustrialStoryModSystem).Assembly);
        }
    }

    public override void Dispose()
    {
        // Only the instance that created the Harmony object unpatches; instances that skipped
        // patching in StartPre have a null field and do nothing here.
        harmony?.UnpatchAll(HarmonyId);
        base.Dispose();
    }
    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        this.api = api;
        // The string names are the class names that block and item assets refer to; the pair below
        // reuses the small smelter types under a second name.
        api.RegisterBlockClass("BlockPitFurnace", typeof(BlockPitFurnace));
        api.RegisterBlockEntityClass("PitFurnace", typeof(BlockEntityPitFurnace));
        api.RegisterBlockClass("BlockRoastingHeap", typeof(BlockRoastingHeap));
        api.RegisterBlockEntityClass("RoastingHeap", typeof(BlockEntityRoastingHeap));
        api.RegisterBlockClass("BlockBrickFurnace", typeof(BlockBrickFurnace));
        api.RegisterBlockEntityClass("BrickFurnace", typeof(BlockEntityBrickFurnace));
        api.RegisterBlockClass("BlockCupel", typeof(BlockCupel));
        api.RegisterBlockClass("BlockImpregnatedCupel", typeof(BlockImpregnatedCupel));
        api.RegisterBlockClass("BlockSmallSmelter", typeof(BlockSmallSmelter));
        api.RegisterBlockEntityClass("SmallSmelter", typeof(BlockEntitySmallSmelter));
        api.RegisterBlockClass("BlockCopperSmelter", typeof(BlockSmallSmelter));
        api.RegisterBlockEntityClass("CopperSmelter", typeof(BlockEntitySmallSmelter));
        api.RegisterBlockClass("BlockDistillationSmelter", typeof(BlockDistillationSmelter));
        api.RegisterBlockEntityClass("DistillationSmelter", typeof(BlockEntityDistillationSmelter));
        api.RegisterBlockClass("BlockCastingSand", typeof(BlockCastingSand));
        api.RegisterBlockEntityClass("CastingSand", typeof(BlockEntityCastingSand));
        api.RegisterBlockBehaviorClass("MultiblockBehavior", typeof(MultiblockBehavior));
        api.RegisterBlockClass("BlockMultiblockDummy", typeof(BlockMultiblockDummy));
        api.RegisterBlockEntityClass("BEMultiblockDummy", typeof(BEMultiblockDummy));
        api.RegisterBlockClass("BlockHearthHeap", typeof(BlockHearthHeap));
        api.RegisterBlockEntityClass("HearthHeap", typeof(BlockEntityHearthHeap));
        api.RegisterBlockClass("BlockReverbHatch", typeof(BlockReverbHatch));
        api.RegisterBlockEntityClass("ReverberatoryFurnace", typeof(BlockEntityReverberatoryFurnace));
        api.RegisterBlockClass("BlockWindFurnaceFirebox", typeof(BlockWindFurnaceFirebox));
        api.RegisterBlockEntityClass("WindFurnace", typeof(BlockEntityWindFurnace));
        api.RegisterBlockClass("BlockGraphiteCrucibleUnseasoned", typeof(BlockGraphiteCrucibleUnseasoned));
        api.RegisterBlockClass("BlockBlastFurnace", typeof(BlockBlastFurnace));
        api.RegisterBlockEntityClass("BlastFurnace", typeof(BlockEntityBlastFurnace));
        api.RegisterBlockClass("BlockBlastFurnaceTuyere", typeof(BlockBlastFurnaceTuyere));
        api.RegisterBlockClass("BlockBlastFurnaceHopper", typeof(BlockBlastFurnaceHopper));
        api.RegisterBlockEntityClass("BlastFurnaceHopper", typeof(BlockEntityBlastFurnaceHopper));
        api.RegisterBlockClass("BlockRetortSmelter", typeof(BlockRetortSmelter));
        api.RegisterBlockEntityClass("RetortSmelter", typeof(BlockEntityRetortSmelter));
        api.RegisterBlockClass("BlockStackKiln", typeof(BlockStackKiln));
        api.RegisterBlockEntityClass("StackKiln", typeof(BlockEntityStackKiln));
        api.RegisterBlockClass("BlockSaggar", typeof(BlockSaggar));
        api.RegisterBlockEntityClass("Saggar", typeof(BlockEntitySaggar));
        api.RegisterCollectibleBehaviorClass("AdvancedGroundProcessable", typeof(BehaviorAdvancedGroundProcessable));
        api.RegisterCollectibleBehaviorClass("IndustrialHandbook", typeof(CollectibleBehaviorIndustrialHandbook));

        // Plate glass
        api.RegisterBlockClass("BlockPlateGlassTable", typeof(BlockPlateGlassTable));
        api.RegisterBlockEntityClass("PlateGlassTable", typeof(BlockEntityPlateGlassTable));

        // Stove
        api.RegisterBlockClass("BlockStove", typeof(BlockStove));
        api.RegisterBlockClass("BlockStoveTop", typeof(BlockStoveTop));
        api.RegisterBlockEntityClass("Stove", typeof(BlockEntityStove));

        api.RegisterBlockClass("ApparatusReactionVessel", typeof(ApparatusReactionVessel));
        api.RegisterBlockEntityClass("ApparatusReactionVesselEntity", typeof(ApparatusReactionVesselEntity));
        api.RegisterBlockClass("ApparatusCondenser", typeof(ApparatusCondenser));
        api.RegisterBlockClass("ApparatusReceivingFlask", typeof(ApparatusReceivingFlask));
        api.RegisterBlockEntityClass("ApparatusReceivingFlaskEntity", typeof(ApparatusReceivingFlaskEntity));
        api.RegisterBlockClass("BlockGlassware", typeof(BlockGlassware));
        api.RegisterItemClass("ItemHeatingPan", typeof(ItemHeatingPan));
        // Mineral processing
        api.RegisterItemClass("ItemStoneHammer", typeof(ItemStoneHammer));
        api.RegisterItemClass("ItemMetalMass", typeof(ItemMetalMass));
        api.RegisterItemClass("ItemCrushedStone", typeof(ItemCrushedStone));
        // Quartz
        api.RegisterItemClass("ItemShockableQuartz", typeof(ItemShockableQuartz));
        // Meteoric iron
        api.RegisterItemClass("ItemMeteoricIronPiece", typeof(ItemMeteoricIronPiece));
        api.RegisterItemClass("ItemMeteoricIronLayer", typeof(ItemMeteoricIronLayer));
        api.RegisterItemClass("ItemMeteoricIronDrawn", typeof(ItemMeteoricIronDrawn));
        // Roasting
        api.RegisterItemClass("ItemRoastableNugget", typeof(ItemRoastableNugget));
        // Bushes
        api.RegisterBlockEntityBehaviorClass("LeafyFruitingBush", typeof(BEBehaviorLeafyFruitingBush));
        api.RegisterBlockEntityBehaviorClass("HennaBush", typeof(BEBehaviorHennaBush));
        // Industrial machines
        api.RegisterBlockClass("BlockRetortChamber", typeof(BlockRetortChamber));
        api.RegisterBlockEntityClass("RetortChamber", typeof(BlockEntityRetortChamber));
        api.RegisterBlockClass("BlockRetortFirebox", typeof(BlockRetortFirebox));
        api.RegisterBlockEntityClass("RetortFirebox", typeof(BlockEntityRetortFirebox));
        api.RegisterBlockClass("BlockCondenserDrain", typeof(PipeNetwork.Blocks.BlockCondenserDrain));
        api.RegisterBlockEntityClass("CondenserDrain", typeof(PipeNetwork.BlockEntities.BlockEntityCondenserDrain));
        api.RegisterBlockClass("BlockCondenserTubing", typeof(PipeNetwork.Blocks.BlockCondenserTubing));
        api.RegisterBlockClass("BlockDryScrubber", typeof(PipeNetwork.Blocks.BlockDryScrubber));
        api.RegisterBlockEntityClass("DryScrubber", typeof(PipeNetwork.BlockEntities.BlockEntityDryScrubber));
        api.RegisterBlockClass("BlockSmallPackedBedTower", typeof(PipeNetwork.Blocks.BlockSmallPackedBedTower));
        api.RegisterBlockClass("BlockSmallPackedBedTowerBase", typeof(PipeNetwork.Blocks.BlockSmallPackedBedTowerBase));
        api.RegisterBlockEntityClass("SmallPackedBedTower", typeof(PipeNetwork.BlockEntities.BlockEntitySmallPackedBedTower));
        PipeNetwork.PipeNetworkSystem.Register(api);
        // Start runs on both sides, so message types are registered in the same order on server
        // and client, which the channel needs to match packets.
        api.Network.RegisterChannel(MachineChannel).RegisterMessageType<IndustrialMachines.IndustrialMachineRecipeSyncPacket>();

        api.Network.RegisterChannel(ApparatusChannel)
            .RegisterMessageType<ApparatusRecipeSyncPacket>()
            .RegisterMessageType<CrucibleAlloySyncPacket>();
        api.Network.RegisterChannel(SmelterChannel).RegisterMessageType<SmallSmelterRecipeSyncPacket>()
            .RegisterMessageType<BlastFurnaceRecipeSyncPacket>();
    }

    public override void StartServerSide(ICoreServerAPI sapi)
    {
        base.StartServerSide(sapi);
        PipeNetwork.PipeNetworkSystem.RegisterService(sapi);
        PipeNetwork.PipeDebugCommands.Register(sapi);

        // Four separate join handlers follow. Each sends its packet the moment the player starts
        // playing, so any handbook rebuild on the client happens after the client has its own
        // assets.
        sapi.Event.PlayerNowPlaying += (IServerPlayer player) =>
        {
            sapi.Network.GetChannel(ApparatusChannel)
                .SendPacket(new ApparatusRecipeSyncPacket()
                {
                    Domains = ApparatusRecipeSystem.SyncDomains.ToArray(),
                    Jsons = ApparatusRecipeSystem.SyncJsons.ToArray()
                }, player);
            sapi.Network.GetChannel(ApparatusChannel)
                .SendPacket(new CrucibleAlloySyncPacket()
                {
                    Jsons = CrucibleAlloyRegistry?.SyncJsons.ToArray() ?? System.Array.Empty<string>(),
                    Domains = CrucibleAlloyRegistry?.SyncDomains.ToArray() ?? System.Array.Empty<string>()
                }, player);
        };
        // Unlike the crucible packet, these fields are left null when a registry is missing, and
        // the client passes them on to LoadFromSync as they are.
        sapi.Event.PlayerNowPlaying += (IServerPlayer player) =>
            sapi.Network.GetChannel(SmelterChannel).SendPacket(new SmallSmelterRecipeSyncPacket()
            {
                SmelterJsons = SmelterRecipeRegistry?.SyncJsons.ToArray(),
                BloomeryJsons = BloomeryRecipeRegistry?.SyncJsons.ToArray(),
                RetortJsons = RetortRecipeRegistry?.SyncJsons.ToArray(),
                DistillationJsons = DistillationRecipeRegistry?.SyncJsons.ToArray()
            }, player);
        sapi.Event.PlayerNowPlaying += (IServerPlayer player) =>
            sapi.Network.GetChannel(SmelterChannel).SendPacket(new BlastFurnaceRecipeSyncPacket()
            {
                Jsons = BlastFurnaceRecipeRegistry?.SyncJsons.ToArray()
            }, player);
        sapi.Event.PlayerNowPlaying += (IServerPlayer player) =>
            sapi.Network.GetChannel(MachineChannel).SendPacket(machineRecipes, player);

        // Debug: /amcastexport — export the dynamically stamped shape of the nearest
        // casting sand block to a JSON file.
        sapi.ChatCommands.Create("amcastexport")
            .WithDescription("Export the nearest dynamically stamped casting sand mold shape to a JSON file")
            .RequiresPrivilege(Privilege.gamemode)
            .HandleWith((args) =>
            {
                // Scans a 9×7×9 cube around the player's block. The loop conditions stop all three
                // loops at the first casting sand entity with a dynamic mold, taken in x, then y,
                // then z order.
                if (args.Caller.Player is not IServerPlayer player)
                    return TextCommandResult.Error("Must be run by a player");
                BlockEntityCastingSand? sand = null;
                BlockPos origin = player.Entity.Pos.AsBlockPos;
                for (int dx = -4; dx <= 4 && sand == null; dx++)
                {
                    for (int dy = -3; dy <= 3 && sand == null; dy++)
                    {
                        for (int dz = -4; dz <= 4 && sand == null; dz++)
                        {
                            if (sapi.World.BlockAccessor.GetBlockEntity(origin.AddCopy(dx, dy, dz)) is BlockEntityCastingSand candidate
                                && candidate.HasDynamicMold)
                            {
                                sand = candidate;
                            }
                        }
                    }
                }
                if (sand == null)
                    return TextCommandResult.Error("No dynamically stamped casting sand block found within 4 blocks");
                // A null path means the export produced no file; the handler reports this as an
                // error instead of a path.
                string? path = sand.ExportShapeJson();
                if (path == null)
                    return TextCommandResult.Error("Export failed - see server log");
                return TextCommandResult.Success("Shape exported to:\n" + path);
            });

        // Debug: /amsilvergrade N — set the silver content (parts per 100) on a held
        // ore, bit or liquation mixture for pipeline testing.
        sapi.ChatCommands.Create("amsilvergrade")
            .WithDescription("Debug: set silver content (parts per 100) on held roasted copper/lead ore")
            .RequiresPrivilege(Privilege.gamemode)
            .WithArgs(sapi.ChatCommands.Parsers.Int("partsPer100"))
            .HandleWith((args) =>
            {
                // Acts on the held hotbar stack and writes a silverGrade attribute on it.
                if (args.Caller.Player is not IServerPlayer player)
                    return TextCommandResult.Error("Must be run by a player");
                var slot = player.InventoryManager.ActiveHotbarSlot;
                var stack = slot?.Itemstack;
                // With nothing held the code is empty, so every test below fails and the handler
                // returns an error. Past that check, slot and stack are therefore non-null.
                string code = stack?.Collectible?.Code?.Path ?? "";
                // Tetrahedrite/galena ore, roasted copper/lead ore, a copper/lead bit,
                // or a liquation mixture item.
                bool isOre = code.Contains("tetrahedrite") || code.Contains("galena");
                bool isRoastedOrBit = (code.Contains("copper") || code.Contains("lead"))
                    && (code.StartsWith("roasted-") || code.StartsWith("metalbit-"));
                bool isLiquationMixture = code.Contains("liquationmixture");
                if (!isOre && !isRoastedOrBit && !isLiquationMixture)
                    return TextCommandResult.Error("Held item must be tetrahedrite/galena ore, nugget or crushed; a roasted copper/lead nugget or crushed; a copper/lead bit; or a liquation mixture item");
                // Stored as a fraction with no clamping: an argument of 25 stores 0.25, and 150
                // stores 1.5.
                int partsPer100 = (int)args[0];
                stack!.Attributes.SetDouble("silverGrade", partsPer100 / 100.0);
                // Marks the slot dirty so the changed attribute is synced.
                slot!.MarkDirty();
                return TextCommandResult.Success($"Set silver content to {partsPer100} per 100 on {stack.GetName()}");
            });
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        base.StartClientSide(capi);
        capi.Network.GetChannel(ApparatusChannel)
            .SetMessageHandler<ApparatusRecipeSyncPacket>(packet =>
                OnApparatusRecipeSync(capi, packet))
            .SetMessageHandler<CrucibleAlloySyncPacket>(packet =>
                OnCrucibleAlloySync(capi, packet));
        capi.Network.GetChannel(SmelterChannel)
            .SetMessageHandler<SmallSmelterRecipeSyncPacket>(packet => OnSmallSmelterRecipeSync(capi, packet))
            .SetMessageHandler<BlastFurnaceRecipeSyncPacket>(packet =>
            {
                // Each blast furnace packet replaces the registry with a fresh one, then reruns
                // the industrial handbook attachment so the new recipes get pages.
                BlastFurnaceRecipeRegistry = new BlastFurnaceRecipeRegistry(capi);
                BlastFurnaceRecipeRegistry.LoadFromSync(packet.Jsons);
                AttachIndustrialHandbookBehaviors(capi);
            });
        capi.Network.GetChannel(MachineChannel).SetMessageHandler<IndustrialMachines.IndustrialMachineRecipeSyncPacket>(packet =>
        {
            // Loads the synced machine recipes into the static registry, registers them with the
            // client world and then refreshes the handbook pages.
            IndustrialMachines.IndustrialMachineRecipeRegistry.LoadRecipesFromSync(packet.Domains, packet.Jsons);
            IndustrialMachines.IndustrialMachineRecipeRegistry.RegisterRecipes(capi.World);
            AttachIndustrialHandbookBehaviors(capi);
        });
    }

    private void OnSmallSmelterRecipeSync(ICoreClientAPI capi, SmallSmelterRecipeSyncPacket packet)
    {
        // Builds one registry for an asset folder from the JSON list in the packet; the four
        // registries differ only in folder and list.
        SmallSmelterRecipeRegistry fromSync(string folder, string[] jsons)
        {
            var registry = new SmallSmelterRecipeRegistry(capi, folder);
            registry.LoadFromSync(jsons);
            return registry;
        }
        SmelterRecipeRegistry = fromSync("recipes/smelter/", packet.SmelterJsons);
        BloomeryRecipeRegistry = fromSync("recipes/bloomery/", packet.BloomeryJsons);
        RetortRecipeRegistry = fromSync("recipes/retort/", packet.RetortJsons);
        DistillationRecipeRegistry = fromSync("recipes/distillation/", packet.DistillationJsons);
        // The distillation smelter's help lists the ores of these recipes: build it anew.
        ObjectCacheUtil.Delete(capi, "distillationSmelterInteractions");
        // Calling OnLoaded again on every distillation smelter block rebuilds the cache entry
        // deleted just above, so it now reflects the new recipes.
        foreach (var block in capi.World.Blocks)
        {
            if (block is BlockDistillationSmelter) block.OnLoaded(capi);
        }
        AttachIndustrialHandbookBehaviors(capi);
    }

    private void OnApparatusRecipeSync(ICoreClientAPI capi, ApparatusRecipeSyncPacket packet)
    {
        // Loads the synced apparatus data, registers the recipes with the client world and only
        // then attaches the chemistry handbook behaviors.
        ApparatusRecipeSystem.LoadFromSync(packet.Domains, packet.Jsons);
        ApparatusRecipeSystem.RegisterRecipes(capi.World);
        AttachChemistryHandbookBehaviors(capi);
    }

    private void OnCrucibleAlloySync(ICoreClientAPI capi, CrucibleAlloySyncPacket packet)
    {
        // The registry is assigned before AttachCrucibleAlloyHandbookBehaviors runs, which reads
        // it without a null check.
        CrucibleAlloyRegistry = new CrucibleAlloyRecipeRegistry(capi);
        CrucibleAlloyRegistry.LoadFromSync(packet.Domains, packet.Jsons);
        // Clear the client's metal alloy list before the handbook needs it.
        ApiAdditions.GetMetalAlloys(capi).Clear();
        AttachCrucibleAlloyHandbookBehaviors(capi);
    }

    // Metal families with custom alloy recipes get a handbook page on the involved
    // metals' ingot/metalbit items, recipe outputs, metal ingredients and catalysts.
    private void AttachCrucibleAlloyHandbookBehaviors(ICoreAPI api)
    {
        // Collects two things: the collectibles that get a page, and the metal families whose
        // ingots and bits are added further down.
        var involved = new HashSet<CollectibleObject>();
        var metals = new HashSet<string>();
        void addWithMetal(CollectibleObject coll)
        {
            // Skips a null collectible from an unresolved output or ingredient, and records the
            // metal family only when GetMetalFamily returns one.
            if (coll == null) return;
            involved.Add(coll);
            string metal = CollectibleBehaviorCrucibleAlloyHandbook.GetMetalFamily(coll);
            if (metal != null) metals.Add(metal);
        }
        foreach (var recipe in CrucibleAlloyRegistry.Recipes)
        {
            addWithMetal(recipe.Output?.ResolvedItemstack?.Collectible);
            foreach (var ingredient in recipe.MetalIngredients ?? System.Array.Empty<CrucibleMetalIngredient>())
            {
                addWithMetal(ingredient.ResolvedCollectible);
            }
            // Catalysts get a page but add no metal family.
            foreach (var catalyst in recipe.Catalysts)
            {
                if (catalyst.ResolvedCollectible != null) involved.Add(catalyst.ResolvedCollectible);
            }
        }
        // Every ingot/metalbit of an involved metal links the alloy pages.
        if (metals.Count > 0)
        {
            // Each item's first code part is compared to "ingot" or "metalbit" and its last code
            // part to the collected families, so for a code such as ingot-copper the checked
            // values are "ingot" and "copper".
            foreach (var item in api.World.Items)
            {
                if (item?.Code == null) continue;
                string type = item.FirstCodePart();
                if ((type == "ingot" || type == "metalbit") && metals.Contains(item.LastCodePart()))
                {
                    involved.Add(item);
                }
            }
        }
        foreach (var collectible in involved)
        {
            // The behavior check makes repeated syncs harmless, because a collectible that already
            // has the behavior is left as it is.
            if (collectible.GetBehavior<CollectibleBehaviorCrucibleAlloyHandbook>() == null)
            {
                // Replaces the behaviors array with a copy that ends in the new handbook behavior.
                collectible.CollectibleBehaviors = collectible.CollectibleBehaviors.Append(
                    new CollectibleBehaviorCrucibleAlloyHandbook(collectible));
            }
        }
    }

    // The roasting, smelter, blast furnace and machine sections show on the industrial handbook page of the collectibles they
    // involve (chemistry and alloys keep their own behaviors); run again whenever one of their registries reaches the client.
    private void AttachIndustrialHandbookBehaviors(ICoreClientAPI capi)
    {
        // Missing registries are treated as empty, so this works before every packet has arrived.
        // Each later call sees whatever registries exist at that point.
        var retort = RetortRecipeRegistry?.Recipes ?? new List<SmallSmelterRecipe>();
        // Smelter and bloomery recipes marked ReverbOnly are left out, all retort recipes are
        // added, and distillation recipes are not used here.
        var smelting = new[] { SmelterRecipeRegistry, BloomeryRecipeRegistry }.SelectMany(r => r?.Recipes ?? Enumerable.Empty<SmallSmelterRecipe>())
            .Where(r => !r.ReverbOnly).Concat(retort).ToList();
        var involved = new HashSet<CollectibleObject>(HighTemperatureRoastingHandbookIndex.Recipes
            .SelectMany(r => new[] { r.Input.Collectible, r.Properties.Output.Collectible }));
        // Null stacks are dropped before reading Collectible, since a recipe may lack an output,
        // molten output or residue.
        involved.UnionWith(smelting.SelectMany(r => new[] { r.ResolvedOutputStack, r.ResolvedMoltenOutputStack, r.ResolvedResidueStack })
            .Where(s => s != null).Select(s => s.Collectible));
        // Retort recipes that name an output metal but have no molten output stack add that metal
        // family, so all its collectibles get a page.
        var metals = retort.Where(r => r.ResolvedMoltenOutputStack == null && r.OutputMetal != null).Select(r => r.OutputMetal).ToHashSet();
        foreach (var recipe in BlastFurnaceRecipeRegistry?.Recipes ?? new List<BlastFurnaceRecipe>())
        {
            involved.UnionWith(recipe.OreInputs.SelectMany(i => i.ResolvedItems).Concat(recipe.Fuel?.ResolvedItems ?? [])
                .Concat(recipe.Fluxes.SelectMany(f => f.ResolvedItems)));
            // Each blast furnace recipe adds its resolved ore, fuel and flux items, plus its
            // output metal family if it names one.
            if (recipe.OutputMetal != null) metals.Add(recipe.OutputMetal);
        }
        // When any retort recipe requires a catalyst, charcoal powder is given a page as well.
        bool catalyst = retort.Any(r => r.RequiresCatalyst);
        foreach (var collectible in capi.World.Collectibles)
        {
            string code = collectible?.Code?.ToString();
            // Collectibles without a code, or already carrying the behavior, are skipped, so
            // calling this again adds no duplicates.
            if (code == null || collectible.GetBehavior<CollectibleBehaviorIndustrialHandbook>() != null) continue;
            // A collectible qualifies if it passes any one test: it is in the involved set, its
            // metal family is in the set, a smelting recipe accepts a one-item stack of it, it is
            // the catalyst powder, a machine recipe names it, or its code matches a machine
            // definition's controller wildcard.
            if (involved.Contains(collectible) || metals.Contains(CollectibleBehaviorCrucibleAlloyHandbook.GetMetalFamily(collectible))
                || smelting.Any(r => r.Matches(new ItemStack(collectible))) || (catalyst && code == "game:powder-charcoal")
                || IndustrialMachines.IndustrialMachineRecipeRegistry.InvolvedCollectibleCodes.Contains(code)
                || IndustrialMachines.IndustrialMachineRecipeRegistry.Definitions.Values.Any(d => WildcardUtil.Match(d.controller, code)))
            {
                collectible.CollectibleBehaviors = collectible.CollectibleBehaviors.Append(new CollectibleBehaviorIndustrialHandbook(collectible));
            }
        }
    }

    // Collectibles involved in apparatus recipes get a chemistry handbook page.
    private static void AttachChemistryHandbookBehaviors(ICoreAPI api)
    {
        // Goes by full code strings, for example a domain-qualified code, from the apparatus
        // recipe system.
        var knownCodes = ApparatusRecipeSystem.InvolvedCollectibleCodes;
        foreach (var collectible in api.World.Collectibles)
        {
            string code = collectible?.Code?.ToString();
            // Only collectibles whose codes appear in apparatus recipes and that lack the behavior
            // receive it; a second sync adds nothing new.
            if (code == null || !knownCodes.Contains(code)) continue;
            if (collectible.GetBehavior<CollectibleBehaviorChemistryHandbook>() == null)
            {
                collectible.CollectibleBehaviors = collectible.CollectibleBehaviors.Append(
                    new CollectibleBehaviorChemistryHandbook(collectible));
            }
        }
    }

	public override void AssetsFinalize(ICoreAPI api)
	{
		base.AssetsFinalize(api);

		// Plate glass registry builds on the item and block types, which exist once
		// all mods have finished registering.
		PlateGlassRegistry = new PlateGlassRecipeRegistry(api);
		PlateGlassRegistry.LoadRecipes();

		// Runs on both sides, alongside the plate glass registry, before the side-specific loading
		// below.
		CastingSandMoldRegistry.PopulateRegistry(api);

		// Server side: the apparatus recipes are registered here; clients register them on sync
		if (api.Side == EnumAppSide.Server)
		{
			// The client gets these recipes later, in OnApparatusRecipeSync.
			ApparatusRecipeSystem.LoadRecipes(api);
			ApparatusRecipeSystem.RegisterRecipes(api.World);
		}

		// Gases and pipe media on both sides
		GasSystem.Registry.LoadAssets(api);
		GasSystem.Registry.ResolveHandbookItems(api.World);
		// Media configuration takes the gas registry, so it has to follow LoadAssets and
		// ResolveHandbookItems.
		PipeNetwork.PipeNetworkSystem.ConfigureMedia(api, GasSystem.Registry);

		// Machine definitions on both sides (after the pipe media); the server registers the recipes and keeps them for joining players
		IndustrialMachines.IndustrialMachineRecipeRegistry.LoadAssets(api);
		if (api.Side == EnumAppSide.Server)
		{
			IndustrialMachines.IndustrialMachineRecipeRegistry.RegisterRecipes(api.World);
			// Copies the sync lists into the packet at this point; this object is what the
			// PlayerNowPlaying handler sends.
			machineRecipes = new() { Domains = IndustrialMachines.IndustrialMachineRecipeRegistry.SyncDomains.ToArray(), Jsons = IndustrialMachines.IndustrialMachineRecipeRegistry.SyncJsons.ToArray() };
		}

		if (api is ICoreClientAPI capi)
		{
			// The roasting index is rebuilt before attachment because the attach step reads it.
			// The smelter and blast furnace registries are still null on the client here, so they
			// count only after their packets arrive.
			HighTemperatureRoastingHandbookIndex.Rebuild(capi);
			AttachIndustrialHandbookBehaviors(capi);
		}

		if (api.Side != EnumAppSide.Server)
		{
			// The client stops here: it receives the remaining registries by packet.
			return;
		}

		// The server loads all registries from assets. They must exist before any player joins,
		// since the join handlers read them.
		CrucibleAlloyRegistry = new CrucibleAlloyRecipeRegistry(api);
		CrucibleAlloyRegistry.LoadRecipes();
		SmelterRecipeRegistry = new SmallSmelterRecipeRegistry(api, "recipes/smelter/");
		SmelterRecipeRegistry.LoadRecipes();
		BloomeryRecipeRegistry = new SmallSmelterRecipeRegistry(api, "recipes/bloomery/");
		BloomeryRecipeRegistry.LoadRecipes();
		RetortRecipeRegistry = new SmallSmelterRecipeRegistry(api, "recipes/retort/");
		RetortRecipeRegistry.LoadRecipes();
		DistillationRecipeRegistry = new SmallSmelterRecipeRegistry(api, "recipes/distillation/");
		DistillationRecipeRegistry.LoadRecipes();
		BlastFurnaceRecipeRegistry = new BlastFurnaceRecipeRegistry(api);
		BlastFurnaceRecipeRegistry.LoadRecipes();
		// Runs on the server only.
		DisableCeramicMoldClayforming(api);
	}

	// Ceramic tool and tableware molds are replaced by casting sand molds.
	private static void DisableCeramicMoldClayforming(ICoreAPI api)
	{
		// Removes from the list that GetClayformingRecipes returns every recipe whose output path
		// starts with "toolmold-" or "tablewaremold-", and gets back the count removed.
		int removed = ApiAdditions.GetClayformingRecipes(api).RemoveAll(recipe =>
		{
			string outputPath = recipe?.Output?.Code?.Path;
			// A recipe without a resolvable output path is kept.
			return outputPath != null && (outputPath.StartsWith("toolmold-") || outputPath.StartsWith("tablewaremold-"));
		});
		if (removed > 0)
		{
			// Logs only when something was removed.
			api.Logger.Notification($"[IndustrialStory] Disabled {removed} ceramic mold clayforming recipes (replaced by casting sand molds).");
		}
	}
}
