/*
 * Static registry that PopulateRegistry clears and rebuilds: metal names taken from ingot item
 * paths, the stampable ToolMold blocks, and one representative mold per distinct drop set. The
 * collections are shared static state, so they are empty until PopulateRegistry runs, and every
 * call replaces them along with the cached stamps. GetStamp loads a mold's shape asset, flattens
 * it and builds stamp geometry through MoldStampGeometry, caching each success under mold code
 * plus connectivity. ResolveStampState maps a mold code to a stamp state string, and
 * ResolveSampleOutput finds a preview stack for a mold's drop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace IndustrialStory;

/// <summary>Discovers stampable tool molds and known metals, and caches the
/// stamp geometry built from each mold's shape.</summary>
public static class CastingSandMoldRegistry
{
    /// <summary>
    /// ResolveStampState prepends this to the full mold code, so a mold "a:b" becomes
    /// "ceramicmold-a:b".
    /// </summary>
    public const string CeramicMoldPrefix = "ceramicmold-";

    public static readonly HashSet<string> ValidMoldCodes = [];   // shape-stamp codes
    public static readonly List<string> MoldGroupCodes = [];      // inventory: one per distinct output
    public static readonly HashSet<string> KnownMetals = [];      // sample resolution
    // Stamp geometry, keyed by code + connectivity.
    static readonly Dictionary<string, MoldStampGeometry.StampResult> stampCache = [];

    public static void PopulateRegistry(ICoreAPI api)
    {
        // Everything is cleared first so that repopulating keeps no stale codes or cached stamps.
        stampCache.Clear();
        ValidMoldCodes.Clear();
        MoldGroupCodes.Clear();
        KnownMetals.Clear();

        foreach (Item item in api.World.Items)
        {
            string? p = item?.Code?.Path;
            // An item path of "ingot-copper" adds "copper". The domain is ignored, so the same
            // metal in two domains counts once.
            if (p != null && p.StartsWith("ingot-")) KnownMetals.Add(p["ingot-".Length..]);
        }

        // Holds drop keys already seen; the first mold in block-registry order with a given key
        // becomes its group entry. A mold whose key is null is still valid but gets no group
        // entry.
        var seenDrops = new HashSet<string>();
        foreach (Block block in api.World.Blocks)
        {
            if (!IsStampableMold(block)) continue;
            ValidMoldCodes.Add(block.Code.ToString());
            string? key = GetDropGroupKey(block);
            if (key != null && seenDrops.Add(key)) MoldGroupCodes.Add(block.Code.ToString());
        }

        api.Logger.Notification($"[CastingSand] Discovered {ValidMoldCodes.Count} stampable mold blocks, {MoldGroupCodes.Count} distinct outputs, {KnownMetals.Count} metals.");
    }

    static bool IsStampableMold(Block? block)
    {
        // A stampable mold needs the ToolMold entity class, a base shape, a requiredUnits
        // attribute, and either drop or drops.
        if (block?.Code == null || block.EntityClass != "ToolMold") return false;
        if (block.Shape?.Base == null) return false;
        if (block.Attributes?["requiredUnits"].Exists != true) return false;
        return block.Attributes!["drop"].Exists || block.Attributes["drops"].Exists;
    }

    static string? GetDropGroupKey(Block block)
    {
        JsonObject attrs = block.Attributes!;

        if (attrs["drop"].Exists)
        {
            var drop = attrs["drop"].AsObject<JsonItemStack>(null, block.Code.Domain);
            if (drop?.Code == null) return null;
            // A single drop keys as its type and code joined by a colon.
            return $"{drop.Type}:{drop.Code}";
        }

        var drops = attrs["drops"].AsObject<JsonItemStack[]>(null, block.Code.Domain);
        if (drops == null || drops.Length == 0) return null;
        // Multiple drops are joined with "|" in the listed order, skipping entries without a code,
        // so the same drops listed in a different order produce different keys.
        return string.Join("|", drops.Where(d => d?.Code != null).Select(d => $"{d.Type}:{d.Code}"));
    }

    // Game tool molds with a known tooltype stamp as that tooltype (see
    // BlockEntityCastingSand.MoldTypes); everything else as a ceramic mold.
    public static string ResolveStampState(IWorldAccessor world, string moldCode)
    {
        var block = world.GetBlock(new AssetLocation(moldCode));
        string? tt = block?.Variant["tooltype"];
        // Only game-domain blocks whose tooltype is a key of MoldTypes keep that tooltype. A
        // missing block, another domain or an unknown tooltype gets the ceramic prefix.
        return block?.Code.Domain == "game" && tt != null && BlockEntityCastingSand.MoldTypes.ContainsKey(tt)
            ? tt
            : CeramicMoldPrefix + moldCode;
    }

    public static MoldStampGeometry.StampResult? GetStamp(ICoreAPI api, string moldCode, bool connected)
    {
        // Connectivity is part of the key, so the same mold can cache two stamps, one ending in
        // "|c" and one in "|n".
        string key = moldCode + (connected ? "|c" : "|n");
        // Failures are never cached, so a missing or unbuildable shape is looked up and warned
        // about on every call.
        if (stampCache.TryGetValue(key, out var cached)) return cached;

        var block = api.World.GetBlock(new AssetLocation(moldCode));
        if (block?.Shape?.Base == null)
        {
            api.Logger.Warning($"[CastingSand] Mold block '{moldCode}' not found or has no shape.");
            return null;
        }
        var shapeLoc = block.Shape.Base.Clone();
        // The base shape location carries no folder or extension, so it is turned into an asset
        // path under shapes/ ending in .json.
        shapeLoc.Path = "shapes/" + shapeLoc.Path + ".json";
        var shapeFile = api.Assets.TryGet(shapeLoc);
        Shape? shape = shapeFile?.ToObject<Shape>();
        if (shape == null)
        {
            api.Logger.Warning($"[CastingSand] Mold shape '{shapeLoc}' not found.");
            return null;
        }

        if (!MoldStampGeometry.TryBuildStamp(MoldStampGeometry.FlattenShape(shape), connected, out var stamp, out var error))
        {
            api.Logger.Warning($"[CastingSand] Cannot stamp '{moldCode}': {error}");
            return null;
        }
        stampCache[key] = stamp;
        return stamp;
    }

    // Resolves a sample output from the mold's drop; a {metal} wildcard takes
    // the first known metal that resolves.
    public static ItemStack? ResolveSampleOutput(IWorldAccessor world, string moldCode)
    {
        var block = world.GetBlock(new AssetLocation(moldCode));
        if (block?.Attributes == null) return null;

        // A single drop takes precedence; otherwise the first drops entry that has a code is used.
        JsonItemStack? drop = block.Attributes["drop"].Exists
            ? block.Attributes["drop"].AsObject<JsonItemStack>(null, block.Code.Domain)
            : block.Attributes["drops"].AsObject<JsonItemStack[]>(null, block.Code.Domain)?.FirstOrDefault(j => j?.Code != null);
        if (drop?.Code == null) return null;

        if (!drop.Code.Path.Contains("{metal}"))
        {
            // A code with no wildcard is resolved once; if it fails to resolve, the result is
            // null.
            var stack = drop.Clone();
            return stack.Resolve(world, "casting sand mold sample", false) ? stack.ResolvedItemstack : null;
        }

        foreach (string metal in SampleMetalOrder())
        {
            // Each attempt starts from a fresh clone, so a path substituted in a failed try is not
            // carried into the next.
            var stack = drop.Clone();
            stack.Code.Path = stack.Code.Path.Replace("{metal}", metal);
            if (stack.Resolve(world, "casting sand mold sample", false)) return stack.ResolvedItemstack;
        }

        // No known metal resolved: pick whatever item/block the pattern
        // matches, first wins.
        var pattern = drop.Code.Clone();
        // For example, "axehead-{metal}" becomes "axehead-*"; then blocks or items are scanned
        // according to drop.Type, in registry order, with a stack size of at least 1.
        pattern.Path = pattern.Path.Replace("{metal}", "*");
        if (drop.Type == EnumItemClass.Block)
        {
            foreach (Block candidate in world.Blocks)
                if (candidate?.Code != null && WildcardUtil.Match(pattern, candidate.Code))
                    return new ItemStack(candidate, Math.Max(1, drop.StackSize));
        }
        else
        {
            foreach (Item candidate in world.Items)
                if (candidate?.Code != null && WildcardUtil.Match(pattern, candidate.Code))
                    return new ItemStack(candidate, Math.Max(1, drop.StackSize));
        }
        return null;
    }

    // Common metals first for a readable hover preview, then the rest, so the
    // wildcard still lands somewhere on a trimmed metal list.
    static IEnumerable<string> SampleMetalOrder()
    {
        // These come first, but only the ones present in KnownMetals.
        string[] preferred = ["copper", "tinbronze", "bismuthbronze", "blackbronze", "iron", "steel"];
        foreach (string m in preferred)
            if (KnownMetals.Contains(m)) yield return m;
        // The remaining metals follow alphabetically, skipping the preferred ones so that no metal
        // is yielded twice.
        foreach (string m in KnownMetals.OrderBy(m => m))
            if (Array.IndexOf(preferred, m) < 0) yield return m;
    }
}
