// Stand-in for the Vintage Story game's block and item type loading: expands variant groups and creates one block or item per variant.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace Vintagestory.Host
{
    public static class HostTypeLoader
    {
        private static readonly HashSet<string> SpecialKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "code", "class", "variantgroups", "behaviors", "entityBehaviors", "skipVariants", "allowedVariants", "enabled", "sideSolid"
        };

        /// <summary>Every variant of every type under "&lt;folder&gt;/" of each domain, in domain and file order.</summary>
        public static IEnumerable<(AssetLocation code, JObject json, OrderedDictionary<string, string> variant, string domain)> ExpandTypes(HostAssetManager assets, string folder, IEnumerable<string> domainOrder)
        {
            foreach (string domain in domainOrder)
            {
                foreach (HostAsset asset in assets.All.Where(a => a.Location.Domain == domain && a.Location.Path.StartsWith(folder + "/") && a.Location.Path.EndsWith(".json")))
                {
                    JToken root = JToken.Parse(asset.ToText());
                    foreach (JObject type in root is JArray array ? array.OfType<JObject>() : new[] { (JObject)root })
                    {
                        if (type["enabled"]?.Value<bool>() == false) continue;
                        foreach (var expanded in ExpandVariants(domain, type)) yield return (expanded.code, expanded.json, expanded.variant, domain);
                    }
                }
            }
        }

        private static IEnumerable<(AssetLocation code, JObject json, OrderedDictionary<string, string> variant)> ExpandVariants(string domain, JObject type)
        {
            string baseCode = type["code"]!.Value<string>();
            var groups = (type["variantgroups"] as JArray)?.OfType<JObject>()
                .Select(g => (code: g["code"]!.Value<string>(), states: g["states"]!.Values<string>().ToArray()))
                .ToList() ?? new();

            IEnumerable<List<string>> combos = new[] { new List<string>() };
            foreach (var group in groups)
            {
                // Every group is multiplied with the groups before it, so two groups of 3 and 2
                // states give 6 variants; the game's variant groups can also be combined by adding
                // or selective multiplying, or take their states from property files, and this
                // stub ignores all of those options.
                combos = combos.SelectMany(c => group.states.Select(s => new List<string>(c) { s })).ToList();
            }

            string[] skip = type["skipVariants"]?.Values<string>().ToArray() ?? System.Array.Empty<string>();
            string[] allowed = type["allowedVariants"]?.Values<string>().ToArray();

            foreach (List<string> states in combos)
            {
                var code = new AssetLocation(domain, string.Join("-", new[] { baseCode }.Concat(states)));
                if (skip.Any(p => WildcardUtil.Match(new AssetLocation(domain, p), code))) continue;
                if (allowed != null && !allowed.Any(p => WildcardUtil.Match(new AssetLocation(domain, p), code))) continue;

                var variant = new OrderedDictionary<string, string>();
                for (int i = 0; i < groups.Count; i++) variant[groups[i].code] = states[i];

                var json = (JObject)type.DeepClone();
                ResolveByType(json, code);
                SubstituteVariants(json, variant);
                yield return (code, json, variant);
            }
        }

        /// <summary>Replaces each "xByType" key by the value of its first pattern that matches the code.</summary>
        private static void ResolveByType(JToken token, AssetLocation code)
        {
            if (token is JObject obj)
            {
                foreach (JProperty prop in obj.Properties().ToList())
                {
                    if (prop.Name.EndsWith("ByType", StringComparison.OrdinalIgnoreCase) && prop.Value is JObject byType)
                    {
                        string key = prop.Name.Substring(0, prop.Name.Length - "ByType".Length);
                        JProperty match = byType.Properties().FirstOrDefault(p => WildcardUtil.Match(new AssetLocation(code.Domain, p.Name), code));
                        prop.Remove();
                        if (match != null) obj[key] = match.Value.DeepClone();
                    }
                }
                foreach (JProperty prop in obj.Properties().ToList()) ResolveByType(prop.Value, code);
            }
            else if (token is JArray arr)
            {
                foreach (JToken child in arr) ResolveByType(child, code);
            }
        }

        private static void SubstituteVariants(JToken token, OrderedDictionary<string, string> variant)
        {
            if (token is JValue value && value.Type == JTokenType.String)
            {
                string text = value.Value<string>();
                foreach (var pair in variant) text = text.Replace("{" + pair.Key + "}", pair.Value);
                value.Value = text;
            }
            else
            {
                foreach (JToken child in token.Children().ToList()) SubstituteVariants(child is JProperty p ? p.Value : child, variant);
            }
        }

        /// <summary>Creates a block or item of the type's class and fills its fields from the JSON.</summary>
        public static T Create<T>(HostClassRegistry registry, AssetLocation code, JObject json, OrderedDictionary<string, string> variant, string domain) where T : CollectibleObject
        {
            bool isBlock = typeof(T) == typeof(Block);
            string className = json["class"]?.Value<string>() ?? (isBlock ? "Block" : "Item");
            Type type = isBlock ? registry.GetBlockClass(className) : registry.GetItemClass(className);
            if (type == null) throw new InvalidOperationException($"{code}: no {(isBlock ? "block" : "item")} class '{className}' registered");

            var collectible = (T)Activator.CreateInstance(type);
            var fields = new JObject(json.Properties().Where(p => !SpecialKeys.Contains(p.Name)).Select(p => new JProperty(p.Name, p.Value.DeepClone())));
            using (JsonReader reader = fields.CreateReader()) HostJson.Serializer(domain).Populate(reader, collectible);

            collectible.Code = code;
            collectible.Variant = new RelaxedReadOnlyDictionary<string, string>(variant);

            var collectibleBehaviors = new List<CollectibleBehavior>();
            var blockBehaviors = new List<BlockBehavior>();
            foreach (JObject behaviorJson in (json["behaviors"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                string name = behaviorJson["name"]!.Value<string>();
                var properties = new JsonObject(behaviorJson["properties"] ?? new JObject());
                if (collectible is Block block && registry.GetBlockBehaviorClass(name) is Type blockBehaviorType)
                {
                    var behavior = (BlockBehavior)Activator.CreateInstance(blockBehaviorType, block);
                    behavior.Initialize(properties);
                    blockBehaviors.Add(behavior);
                }
                else if (registry.GetCollectibleBehaviorClass(name) is Type collectibleBehaviorType)
                {
                    var behavior = (CollectibleBehavior)Activator.CreateInstance(collectibleBehaviorType, collectible);
                    behavior.Initialize(properties);
                    collectibleBehaviors.Add(behavior);
                }
                else
                {
                    throw new InvalidOperationException($"{code}: no behavior '{name}' registered");
                }
            }
            collectible.CollectibleBehaviors = collectibleBehaviors.ToArray();

            if (collectible is Block theBlock)
            {
                theBlock.BlockBehaviors = blockBehaviors.ToArray();
                if (json["sideSolid"] is JObject solid) theBlock.SideSolid = API.MathTools.BlockFacing.ALLFACES.Select(f => (solid[f.Code] ?? solid["all"])?.Value<bool>() ?? true).ToArray();
                theBlock.BlockEntityBehaviors = (json["entityBehaviors"] as JArray)?.OfType<JObject>()
                    .Select(b => new BlockEntityBehaviorType { Name = b["name"]!.Value<string>(), properties = new JsonObject(b["properties"] ?? new JObject()) })
                    .ToArray() ?? System.Array.Empty<BlockEntityBehaviorType>();
            }
            return collectible;
        }
    }

    public static class HostJson
    {
        /// <summary>A serializer that reads asset locations without a domain as being in <paramref name="domain"/>.</summary>
        public static JsonSerializer Serializer(string domain)
        {
            JsonSerializer serializer = JsonSerializer.CreateDefault(new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            serializer.Converters.Add(new AssetLocationJsonParser(domain));
            serializer.Converters.Add(new JsonAttributesConverter());
            return serializer;
        }
    }
}
