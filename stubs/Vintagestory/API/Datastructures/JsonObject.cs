// Stand-in for the Vintage Story API (Vintagestory.API.Datastructures): read access to a piece of JSON, written from the mod's callers.
using System.Globalization;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Config;
using Vintagestory.API.Util;

namespace Vintagestory.API.Datastructures
{
    /// <summary>
    /// A wrapper over a Newtonsoft token (for example a collectible's "attributes"). Indexing a missing key gives a
    /// JsonObject that does not exist, so lookups can be chained; the As* readers then return their default.
    /// </summary>
    public class JsonObject
    {
        private readonly JToken token;

        public JsonObject(JToken token)
        {
            this.token = token;
        }

        public JToken Token => token;

        public bool Exists => token != null;

        public JsonObject this[string key] => new JsonObject(token is JObject obj && obj.TryGetValue(key, out JToken value) ? value : null);

        /// <summary>True when the property is the boolean true or the string "true".</summary>
        public bool IsTrue(string attrName) => this[attrName].AsBool(false);

        public string AsString(string defaultValue = null)
            => token is JValue { Type: not JTokenType.Null } value ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : defaultValue;

        public int AsInt(int defaultValue = 0)
        {
            if (token is not JValue value) return defaultValue;
            switch (value.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return (int)Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
                case JTokenType.String:
                    return int.TryParse((string)value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : defaultValue;
                default:
                    return defaultValue;
            }
        }

        public float AsFloat(float defaultValue = 0)
        {
            if (token is not JValue value) return defaultValue;
            switch (value.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return Convert.ToSingle(value.Value, CultureInfo.InvariantCulture);
                case JTokenType.String:
                    return float.TryParse((string)value.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) ? parsed : defaultValue;
                default:
                    return defaultValue;
            }
        }

        public bool AsBool(bool defaultValue = false)
        {
            if (token is not JValue value) return defaultValue;
            return value.Type switch
            {
                JTokenType.Boolean => (bool)value.Value,
                JTokenType.String => bool.TryParse((string)value.Value, out bool parsed) ? parsed : defaultValue,
                _ => defaultValue
            };
        }

        /// <summary>The elements of a JSON array, each read as <typeparamref name="T"/>; asset codes without a domain get <paramref name="defaultDomain"/>.</summary>
        public T[] AsArray<T>(T[] defaultValue = null, string defaultDomain = null)
        {
            if (token is not JArray array) return defaultValue;
            return array.Select(element => JsonUtil.ToObject<T>(element, defaultDomain ?? GlobalConstants.DefaultDomain)).ToArray();
        }

        /// <summary>The token read as <typeparamref name="T"/>; asset codes without a domain get <paramref name="domain"/>.</summary>
        public T AsObject<T>(T defaultValue = default, string domain = GlobalConstants.DefaultDomain)
            => token == null ? defaultValue : JsonUtil.ToObject<T>(token, domain);

        /// <summary>
        /// The value as attributes: an object becomes a <see cref="TreeAttribute"/>, a whole number an int (long when
        /// too large), a fraction a float, and booleans and strings their attributes. Arrays have no attribute form here.
        /// </summary>
        public IAttribute ToAttribute() => ToAttribute(token);

        private static IAttribute ToAttribute(JToken token)
        {
            switch (token)
            {
                case null:
                    return null;
                case JObject obj:
                    var tree = new TreeAttribute();
                    foreach (KeyValuePair<string, JToken> property in obj) tree[property.Key] = ToAttribute(property.Value);
                    return tree;
                case JValue value:
                    switch (value.Type)
                    {
                        case JTokenType.Integer:
                            long whole = Convert.ToInt64(value.Value, CultureInfo.InvariantCulture);
                            return whole is >= int.MinValue and <= int.MaxValue ? new IntAttribute((int)whole) : new LongAttribute(whole);
                        case JTokenType.Float:
                            return new FloatAttribute(Convert.ToSingle(value.Value, CultureInfo.InvariantCulture));
                        case JTokenType.Boolean:
                            return new BoolAttribute((bool)value.Value);
                        case JTokenType.String:
                            return new StringAttribute((string)value.Value);
                        case JTokenType.Null:
                            return null;
                    }
                    break;
            }
            throw new NotSupportedException("No attribute form for JSON " + token.Type + " at " + token.Path);
        }

        public override string ToString() => token?.ToString() ?? "";
    }
}
