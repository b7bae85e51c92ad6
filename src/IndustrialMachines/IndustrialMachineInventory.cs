/*
 * Exposes a machine's solid buffers as item slots and keeps a static registry of machine
 * definitions and recipes that those slots consult. Slot insertion is allowed only for items that
 * some registered recipe of the machine consumes from that buffer. Taking from an input slot is
 * allowed only while the runtime reserves none of it. LoadAssets must run first, because recipe
 * resolution looks up machine definitions. On the server it also gathers the raw recipe JSON and
 * keeps it as strings for the sync packet. Clients refill the pending list with
 * LoadRecipesFromSync, and then each side calls RegisterRecipes to validate, resolve and index the
 * recipes.
 */
using System;
using System.Linq;
using IndustrialStory.PipeNetwork;
using IndustrialStory.PipeNetwork.Model;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace IndustrialStory.IndustrialMachines;

/// <summary>
/// The slot count equals the number of solid buffers, and slot i is bound to the i-th solid buffer
/// in definition order. Liquid and gas buffers get no slot here.
/// </summary>
public sealed class IndustrialMachineInventory : InventoryGeneric
{
    private readonly IndustrialMachineDefinition definition;
    private readonly IndustrialBufferDefinition[] solidBuffers;
    /// <summary>
    /// While this is null, input slots refuse CanTake, because a null reservation compared with 0
    /// is false.
    /// </summary>
    public IndustrialMachineRuntime Runtime { get; internal set; }

    public IndustrialMachineInventory(IndustrialMachineDefinition definition, string instanceId, ICoreAPI api)
        : base(api)
    {
        this.definition = definition;
        // Where keeps the definition's buffer order, which is what ties slot ids to buffers.
        solidBuffers = definition.buffers.Where(buffer => buffer.kind == IndustrialBufferKind.Solid).ToArray();
        // The inventory class name swaps ':' for '-', so a machine code "mod:press" becomes
        // "industrialmachine-mod-press". The slot factory indexes solidBuffers with the slot id it
        // is given.
        Init(solidBuffers.Length, "industrialmachine-" + definition.code.Replace(':', '-'), instanceId, (slotId, _) => new IndustrialMachineItemSlot(this, solidBuffers[slotId]));
    }

    /// <summary>
    /// This is a linear search over solid buffers only, so the id of a liquid or gas buffer also
    /// yields -1.
    /// </summary>
    public int IndexOfBuffer(string id)
    {
        for (int index = 0; index < solidBuffers.Length; index++) if (solidBuffers[index].id == id) return index;
        return -1;
    }

    /// <summary>
    /// Returns null for any slot id outside the solid-buffer range instead of throwing.
    /// </summary>
    public IndustrialBufferDefinition BufferAt(int slotId) => slotId >= 0 && slotId < solidBuffers.Length ? solidBuffers[slotId] : null;

    internal bool Accepts(IndustrialBufferDefinition buffer, ItemStack stack)
    {
        // Null stacks, stacks without a collectible code, and every output buffer are rejected.
        if (stack?.Collectible?.Code?.ToString() is not { } code || buffer.direction == IndustrialBufferDirection.Output) return false;
        // The check is recomputed on each call from the registry, so nothing is accepted until
        // RegisterRecipes has run. Items match by full collectible code string, and inputs of
        // partial-consumption rules count as well.
        return IndustrialMachineRecipeRegistry.ForMachine(definition.code)
            .SelectMany(recipe => recipe.inputs.Concat(recipe.partialConsumptions.Select(rule => rule.input)))
            .Any(input => input.kind == IndustrialBufferKind.Solid && input.buffer == buffer.id && input.code == code);
    }
}

/// <summary>
/// Each slot is bound to one buffer, and its stack limit comes from that buffer's maxStackSize.
/// </summary>
internal sealed class IndustrialMachineItemSlot : ItemSlot
{
    private readonly IndustrialMachineInventory machineInventory;
    private readonly IndustrialBufferDefinition buffer;

    public IndustrialMachineItemSlot(IndustrialMachineInventory inventory, IndustrialBufferDefinition buffer) : base(inventory)
    {
        machineInventory = inventory;
        this.buffer = buffer;
        MaxSlotStackSize = buffer.maxStackSize;
    }

    /// <summary>
    /// Both merging and holding require the machine to accept the item in this buffer, as well as
    /// the base slot rules.
    /// </summary>
    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => machineInventory.Accepts(buffer, sourceSlot.Itemstack) && base.CanTakeFrom(sourceSlot, priority);
    public override bool CanHold(ItemSlot sourceSlot) => machineInventory.Accepts(buffer, sourceSlot.Itemstack) && base.CanHold(sourceSlot);
    /// <summary>
    /// The conditional operator binds loosest, so output buffers always defer to base.CanTake.
    /// Input buffers defer to it only when a runtime exists and reports zero reserved items for
    /// this buffer.
    /// </summary>
    public override bool CanTake() => buffer.direction == IndustrialBufferDirection.Output || machineInventory.Runtime?.ReservedSolidInput(buffer.id) == 0 ? base.CanTake() : false;
}

/// <summary>
/// Domains and Jsons are parallel arrays, with entry i of one belonging to entry i of the other.
/// </summary>
[ProtoContract]
public sealed class IndustrialMachineRecipeSyncPacket
{
    [ProtoMember(1)] public string[] Domains { get; set; } = Array.Empty<string>();
    [ProtoMember(2)] public string[] Jsons { get; set; } = Array.Empty<string>();
}

/// <summary>
/// All state is static, so it is shared by everything in the process and replaced wholesale by each
/// load or register call.
/// </summary>
public static class IndustrialMachineRecipeRegistry
{
    /// <summary>
    /// Keys are qualified "domain:code" strings, compared ordinally.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, IndustrialMachineDefinition> definitions = new(StringComparer.Ordinal);
    private static readonly System.Collections.Generic.Dictionary<string, IndustrialMachineRecipe> recipesByCode = new(StringComparer.Ordinal);
    private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<IndustrialMachineRecipe>> recipesByMachine = new(StringComparer.Ordinal);
    /// <summary>
    /// This index is keyed by the collectible code of each resolved output stack, and consumedBy
    /// does the same for inputs.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<IndustrialMachineRecipe>> producedBy = new(StringComparer.Ordinal);
    private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<IndustrialMachineRecipe>> consumedBy = new(StringComparer.Ordinal);
    /// <summary>
    /// Raw recipe tokens wait here until RegisterRecipes parses them. Registering does not clear
    /// them, so a second call re-parses the same tokens.
    /// </summary>
    private static readonly System.Collections.Generic.List<(string domain, JToken token)> pendingRecipes = new();
    /// <summary>
    /// These are filled only on the server by LoadAssets, as parallel lists intended for
    /// IndustrialMachineRecipeSyncPacket.
    /// </summary>
    public static System.Collections.Generic.List<string> SyncDomains { get; } = new();
    public static System.Collections.Generic.List<string> SyncJsons { get; } = new();
    /// <summary>
    /// Codes are added during ingredient resolution and cleared at the start of each
    /// RegisterRecipes call.
    /// </summary>
    public static System.Collections.Generic.HashSet<string> InvolvedCollectibleCodes { get; } = new(StringComparer.Ordinal);

    public static System.Collections.Generic.IReadOnlyDictionary<string, IndustrialMachineDefinition> Definitions => definitions;
    public static System.Collections.Generic.IReadOnlyCollection<IndustrialMachineRecipe> Recipes => recipesByCode.Values;

    public static void LoadAssets(ICoreAPI api)
    {
        definitions.Clear();
        // A file may hold one definition object or an array of them; see ReadObjects.
        foreach (var (location, token) in api.Assets.GetMany<JToken>(api.Logger, "config/industrialmachines"))
            foreach (var parsed in ReadObjects<IndustrialMachineDefinition>(location.Domain, token))
                if (parsed.enabled)
                {
                    var code = parsed.code;
                    // The code is qualified before validation so that warnings show the full code.
                    // The unqualified value is still checked for blanks.
                    parsed.code = Qualify(location.Domain, code);
                    // TryAdd is tested last, so for duplicate codes the first one loaded wins.
                    // Disabled definitions are skipped silently.
                    if (string.IsNullOrWhiteSpace(code) || parsed.schemaVersion != 1 || string.IsNullOrWhiteSpace(parsed.controller) || !ValidateDefinition(parsed, api.Logger) || !definitions.TryAdd(parsed.code, parsed))
                        api.Logger.Warning("[IS] Duplicate or invalid industrial machine definition '{0}' was skipped", parsed.code);
                }
        // Clearing happens on both sides. On a client, pendingRecipes stays empty until
        // LoadRecipesFromSync fills it.
        pendingRecipes.Clear(); SyncDomains.Clear(); SyncJsons.Clear();
        if (api.Side == EnumAppSide.Server)
            foreach (var (location, token) in api.Assets.GetMany<JToken>(api.Logger, "recipes/industrialmachines"))
            {
                pendingRecipes.Add((location.Domain, token));
                // Tokens are serialised without indentation to keep the sync payload compact.
                SyncDomains.Add(location.Domain); SyncJsons.Add(token.ToString(Newtonsoft.Json.Formatting.None));
            }
        api.Logger.Event("[IS] {0} industrial machine definitions loaded", definitions.Count);
    }

    public static void LoadRecipesFromSync(string[] domains, string[] jsons)
    {
        pendingRecipes.Clear();
        // If the arrays differ in length, the extra entries of the longer one are ignored.
        // JToken.Parse throws on malformed JSON.
        for (int index = 0; index < Math.Min(domains.Length, jsons.Length); index++)
            pendingRecipes.Add((domains[index], JToken.Parse(jsons[index])));
    }

    /// <summary>
    /// Definitions must already be loaded, since TryResolve rejects any recipe whose machine is not
    /// among them.
    /// </summary>
    public static void RegisterRecipes(IWorldAccessor world)
    {
        recipesByCode.Clear(); recipesByMachine.Clear(); producedBy.Clear(); consumedBy.Clear(); InvolvedCollectibleCodes.Clear();
        // The signatures of accepted recipes are collected here so that two recipes with the same
        // machine and input set cannot both register.
        var transformations = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var (domain, token) in pendingRecipes)
            foreach (var parsed in ReadObjects<IndustrialMachineRecipe>(domain, token))
            {
                // TryResolve rewrites the recipe in place, qualifying its codes and resolving its
                // stacks, even when it then returns false.
                if (!parsed.enabled || !TryResolve(world, domain, parsed, out var signature)) continue;
                if (!recipesByCode.TryAdd(parsed.code, parsed)) { world.Logger.Warning("[IS] Duplicate industrial machine recipe '{0}' was skipped", parsed.code); continue; }
                // The recipe is removed from recipesByCode again so that an ambiguous recipe
                // appears in no index. The earlier recipe stays.
                if (!transformations.Add(signature)) { recipesByCode.Remove(parsed.code); world.Logger.Warning("[IS] Ambiguous industrial machine recipe '{0}' was skipped", parsed.code); continue; }
                Add(recipesByMachine, parsed.machine, parsed);
                foreach (var input in parsed.inputs) Index(consumedBy, input, parsed);
                foreach (var rule in parsed.partialConsumptions) Index(consumedBy, rule.input, parsed);
                foreach (var output in parsed.outputs) Index(producedBy, output, parsed);
                // The completion outputs of partial-consumption rules also count as products for
                // lookups.
                foreach (var output in parsed.partialConsumptions.SelectMany(rule => rule.completionOutputs)) Index(producedBy, output, parsed);
            }
        world.Logger.Event("[IS] {0} industrial machine recipes registered", recipesByCode.Count);
    }

    public static bool TryGetDefinition(string code, out IndustrialMachineDefinition definition) => definitions.TryGetValue(code, out definition);
    public static bool TryGetRecipe(string code, out IndustrialMachineRecipe recipe) => recipesByCode.TryGetValue(code, out recipe);
    /// <summary>
    /// An unknown machine yields an empty array, never null.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<IndustrialMachineRecipe> ForMachine(string machineCode) => recipesByMachine.TryGetValue(machineCode, out var value) ? value : Array.Empty<IndustrialMachineRecipe>();
    public static System.Collections.Generic.IReadOnlyList<IndustrialMachineRecipe> Producing(ItemStack stack) => Lookup(producedBy, stack);
    public static System.Collections.Generic.IReadOnlyList<IndustrialMachineRecipe> Consuming(ItemStack stack) => Lookup(consumedBy, stack);
    /// <summary>
    /// Lookup goes by the stack's collectible code, so attributes and stack size play no part. A
    /// null stack gives an empty list.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<IndustrialMachineRecipe> Lookup(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<IndustrialMachineRecipe>> index, ItemStack stack) => stack?.Collectible?.Code?.ToString() is { } code && index.TryGetValue(code, out var value) ? value : Array.Empty<IndustrialMachineRecipe>();

    private static bool TryResolve(IWorldAccessor world, string domain, IndustrialMachineRecipe recipe, out string signature)
    {
        signature = string.Empty;
        var originalCode = recipe.code;
        var originalMachine = recipe.machine;
        // For example, domain "mod" with code "press-iron" becomes "mod:press-iron", while
        // "other:x" is left unchanged.
        recipe.code = Qualify(domain, originalCode);
        recipe.machine = Qualify(domain, originalMachine);
        if (string.IsNullOrWhiteSpace(originalCode) || string.IsNullOrWhiteSpace(originalMachine) || recipe.schemaVersion != 1 || recipe.durationSeconds <= 0 || recipe.inputs.Count == 0 || recipe.outputs.Count == 0 || !definitions.TryGetValue(recipe.machine, out var machine))
        { world.Logger.Warning("[IS] Industrial machine recipe '{0}' has an invalid schema, duration, machine, input, or output", recipe.code); return false; }
        // ValidateDefinition logs its own warning, so none is added here.
        if (!ValidateDefinition(machine, world.Logger)) return false;
        var partialIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in recipe.partialConsumptions)
        {
            // Each rule needs a unique non-blank id, at least one batch, a solid input and at
            // least one completion output.
            if (string.IsNullOrWhiteSpace(rule.id) || rule.batches <= 0 || rule.input.kind != IndustrialBufferKind.Solid || rule.completionOutputs.Count == 0 || !partialIds.Add(rule.id))
            { world.Logger.Warning("[IS] Recipe '{0}' has an invalid partial-consumption rule", recipe.code); return false; }
        }
        if (!ValidateIngredientBindings(world.Logger, recipe)) return false;
        // Every input, output, partial input and completion output is resolved in turn. The first
        // failure rejects the whole recipe.
        foreach (var ingredient in recipe.inputs.Concat(recipe.outputs).Concat(recipe.partialConsumptions.Select(rule => rule.input)).Concat(recipe.partialConsumptions.SelectMany(rule => rule.completionOutputs)))
        {
            // Membership in outputs or in completion outputs decides whether the ingredient must
            // sit in an output or an input buffer.
            var output = recipe.outputs.Contains(ingredient) || recipe.partialConsumptions.Any(rule => rule.completionOutputs.Contains(ingredient));
            if (!ResolveIngredient(world, recipe, machine, ingredient, output)) return false;
        }
        foreach (var output in recipe.outputs.Concat(recipe.partialConsumptions.SelectMany(rule => rule.completionOutputs)))
        {
            // A temperature source may only be used by a liquid or gas output. It must name an
            // input buffer of the machine that is not solid.
            if (output.temperatureFrom is { } sourceId)
            {
                var source = machine.buffers.FirstOrDefault(buffer => buffer.id == sourceId);
                if (output.kind == IndustrialBufferKind.Solid || source == null || source.kind == IndustrialBufferKind.Solid || source.direction != IndustrialBufferDirection.Input)
                { world.Logger.Warning("[IS] Recipe '{0}' has invalid temperature source '{1}'", recipe.code, sourceId); return false; }
            }
        }
        // Only "minimumTemperature" is understood, and its value must lie above absolute zero,
        // which is -273.15 °C.
        foreach (var condition in recipe.conditions)
            if (condition.type != "minimumTemperature" || condition.celsius <= -273.15)
            { world.Logger.Warning("[IS] Recipe '{0}' has unknown or invalid condition '{1}'", recipe.code, condition.type); return false; }
        // For example, machine "mod:press" with solid input buffer "in" holding "game:ingot" gives
        // "mod:press|in:Solid:game:ingot". Partial inputs get a "held:" prefix, and sorting makes
        // the order of inputs irrelevant. Quantities and outputs are not part of the signature.
        signature = recipe.machine + "|" + string.Join(";", recipe.inputs.Select(InputSignature).Concat(recipe.partialConsumptions.Select(rule => "held:" + InputSignature(rule.input))).OrderBy(value => value, StringComparer.Ordinal));

        return true;
    }

    private static bool ValidateDefinition(IndustrialMachineDefinition machine, ILogger logger)
    {
        var buffers = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var buffer in machine.buffers)
        {
            // Solid buffers need a positive maxStackSize, and liquid and gas buffers need a
            // positive capacityLitres.
            var invalidCapacity = !(buffer.kind == IndustrialBufferKind.Solid ? buffer.maxStackSize > 0 : buffer.capacityLitres > 0);
            if (string.IsNullOrWhiteSpace(buffer.id) || !buffers.Add(buffer.id) || invalidCapacity)
            { logger.Warning("[IS] Industrial machine definition '{0}' has an invalid buffer", machine.code); return false; }
        }
        var ports = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var port in machine.ports)
        {
            var buffer = machine.buffers.FirstOrDefault(candidate => candidate.id == port.buffer);
            // The anchor must be "controller" or "multiblock", and its offset, if present, must
            // have exactly three components.
            var validAnchor = port.anchor.type is "controller" or "multiblock" && (port.anchor.offset == null || port.anchor.offset.Length == 3);
            var validFace = port.face is "north" or "east" or "south" or "west" or "up" or "down";
            // Ports may only attach to non-solid buffers of the same direction and need a positive
            // flow rate. Output ports also need positive pressure.
            if (string.IsNullOrWhiteSpace(port.id) || !ports.Add(port.id) || buffer == null || buffer.kind == IndustrialBufferKind.Solid || buffer.direction != port.direction || port.litresPerSecond <= 0 || (port.direction == IndustrialBufferDirection.Output && port.outputPressure <= 0) || !validAnchor || !validFace)
            { logger.Warning("[IS] Industrial machine definition '{0}' has an invalid port '{1}'", machine.code, port.id); return false; }
        }
        return true;
    }

    /// <summary>
    /// Consumed and produced buffers are tracked in separate sets, so one buffer id may appear once
    /// among inputs and once among outputs.
    /// </summary>
    private static bool ValidateIngredientBindings(ILogger logger, IndustrialMachineRecipe recipe)
    {
        var consumed = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var input in recipe.inputs.Concat(recipe.partialConsumptions.Select(rule => rule.input))) if (!consumed.Add(input.buffer))
        { logger.Warning("[IS] Recipe '{0}' consumes from buffer '{1}' more than once", recipe.code, input.buffer); return false; }
        var produced = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var output in recipe.outputs.Concat(recipe.partialConsumptions.SelectMany(rule => rule.completionOutputs))) if (!produced.Add(output.buffer))
        { logger.Warning("[IS] Recipe '{0}' produces into buffer '{1}' more than once", recipe.code, output.buffer); return false; }
        return true;
    }

    /// <summary>
    /// Returns false without a log line for most stack, quantity and medium failures. Only buffer
    /// mismatches are logged here.
    /// </summary>
    private static bool ResolveIngredient(IWorldAccessor world, IndustrialMachineRecipe recipe, IndustrialMachineDefinition machine, IndustrialRecipeIngredient ingredient, bool output)
    {
        var buffer = machine.buffers.FirstOrDefault(candidate => candidate.id == ingredient.buffer);
        if (buffer == null || buffer.kind != ingredient.kind || buffer.direction != (output ? IndustrialBufferDirection.Output : IndustrialBufferDirection.Input))
        { world.Logger.Warning("[IS] Recipe '{0}' references an incompatible buffer '{1}'", recipe.code, ingredient.buffer); return false; }
        if (ingredient.kind == IndustrialBufferKind.Solid)
        {
            if (ingredient.stack == null || !ingredient.stack.Resolve(world, "industrial machine recipe " + recipe.code)) return false;
            ingredient.ResolvedStack = ingredient.stack.ResolvedItemstack;
            // A quantity of zero or less falls back to the resolved stack size. For example,
            // quantity 0 with a resolved stack of 4 becomes 4, which must not exceed the buffer's
            // maxStackSize.
            ingredient.quantity = ingredient.quantity <= 0 ? ingredient.ResolvedStack?.StackSize ?? 0 : ingredient.quantity;
            if (ingredient.ResolvedStack == null || ingredient.quantity <= 0 || ingredient.quantity > buffer.maxStackSize) return false;
            // The configured code is replaced by the resolved collectible's code, which Accepts
            // and InputSignature compare against.
            ingredient.code = ingredient.ResolvedStack.Collectible.Code.ToString();
            InvolvedCollectibleCodes.Add(ingredient.code);
            return true;
        }
        if (ingredient.litres <= 0 || string.IsNullOrWhiteSpace(ingredient.code) || ingredient.litres > buffer.capacityLitres) return false;
        // The domain is taken from the already-qualified recipe code, so "mod:press-iron" gives
        // "mod".
        var recipeDomain = recipe.code.Split(':')[0];
        ingredient.code = Qualify(recipeDomain, ingredient.code);
        var phase = ingredient.kind == IndustrialBufferKind.Gas ? PipeMediumPhase.Gas : PipeMediumPhase.Liquid;
        // The medium must be registered with the phase that matches the ingredient kind.
        if (!PipeNetworkSystem.MediumRegistry.TryGet(ingredient.code, out var medium) || medium.Phase != phase) return false;
        if (ingredient.kind == IndustrialBufferKind.Gas)
        {
            if (!GasSystem.Registry.TryGet(ingredient.code, out var gas) || gas.HandbookItem == null) return false;
            // Gases have no item of their own, so a single stack of the gas's handbook item stands
            // in for them in the indexes.
            ingredient.ResolvedStack = new ItemStack(gas.HandbookItem, 1);
        }
        else
        {
            // A liquid is looked up as an item under its qualified code, and a missing item
            // rejects the recipe.
            var liquid = world.GetItem(new AssetLocation(ingredient.code));
            if (liquid == null || liquid.IsMissing) return false;
            ingredient.ResolvedStack = new ItemStack(liquid, 1);
        }
        InvolvedCollectibleCodes.Add(ingredient.ResolvedStack.Collectible.Code.ToString());
        return true;
    }

    /// <summary>
    /// Produces "buffer:kind:code", for example "in:Solid:game:ingot". Quantities and litres are
    /// left out.
    /// </summary>
    private static string InputSignature(IndustrialRecipeIngredient ingredient) => ingredient.buffer + ":" + ingredient.kind + ":" + ingredient.code;
    private static void Index(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<IndustrialMachineRecipe>> index, IndustrialRecipeIngredient ingredient, IndustrialMachineRecipe recipe)
    {
        // Ingredients without a resolved stack are not indexed.
        if (ingredient.ResolvedStack?.Collectible?.Code?.ToString() is { } code) Add(index, code, recipe);
    }

    private static void Add(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<IndustrialMachineRecipe>> index, string key, IndustrialMachineRecipe recipe)
    {
        // The list for a key is created on first use.
        if (!index.TryGetValue(key, out var list)) index[key] = list = new System.Collections.Generic.List<IndustrialMachineRecipe>();
        list.Add(recipe);
    }

    /// <summary>
    /// A JSON object yields one value and an array yields one value per element. Any other token
    /// yields nothing, and null conversions are skipped.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<T> ReadObjects<T>(string domain, JToken token)
    {
        if (token is JObject) { var value = JsonUtil.ToObject<T>(token, domain); if (value != null) yield return value; }
        else if (token is JArray array) foreach (var item in array) { var value = JsonUtil.ToObject<T>(item, domain); if (value != null) yield return value; }
    }
    /// <summary>
    /// Blank codes and codes that already contain ':' are returned unchanged. Otherwise "x" in
    /// domain "mod" becomes "mod:x".
    /// </summary>
    private static string Qualify(string domain, string code) => string.IsNullOrWhiteSpace(code) || code.Contains(':') ? code : domain + ":" + code;
}
