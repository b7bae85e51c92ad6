// Stand-in for the Vintage Story API (Vintagestory.API.Util): JSON to objects with domain-aware asset codes, written from the mod's callers.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    /// <summary>
    /// Reads objects from JSON with Newtonsoft. Every <see cref="AssetLocation"/> inside them that is written without
    /// a "domain:" prefix gets the given domain (the domain of the mod whose asset is read).
    /// </summary>
    public static class JsonUtil
    {
        public static T ToObject<T>(this JToken token, string domain, JsonSerializerSettings settings = null)
        {
            if (token == null) return default;
            return token.ToObject<T>(CreateSerializer(domain, settings));
        }

        public static T ToObject<T>(string text, string domain, JsonSerializerSettings settings = null)
        {
            if (text == null) return default;
            using var reader = new JsonTextReader(new StringReader(text));
            return CreateSerializer(domain, settings).Deserialize<T>(reader);
        }

        private static JsonSerializer CreateSerializer(string domain, JsonSerializerSettings settings)
        {
            JsonSerializer serializer = JsonSerializer.CreateDefault(settings);
            serializer.Converters.Insert(0, new AssetLocationJsonParser(domain));
            return serializer;
        }
    }
}
