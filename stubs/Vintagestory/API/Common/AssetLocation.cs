// Stand-in for the Vintage Story API (Vintagestory.API.Common): asset codes "domain:path" and their JSON reading, written from the mod's callers.
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Config;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// A domain-qualified code or file path, written "domain:path"; the domain defaults to "game".
    /// Plain Newtonsoft reads one from a JSON string in the "game" domain; <see cref="AssetLocationJsonParser"/>
    /// in the serializer's converters gives codes without a domain another one.
    /// </summary>
    [TypeConverter(typeof(StringConverter))]
    public class AssetLocation : IEquatable<AssetLocation>
    {
        private string domain;

        /// <summary>The mod id the asset belongs to; "game" when none was given.</summary>
        public string Domain
        {
            get => domain ?? GlobalConstants.DefaultDomain;
            set => domain = value?.ToLowerInvariant();
        }

        public string Path { get; set; }

        private AssetLocation() { }

        /// <summary>Parses "domain:path", or a bare path in the "game" domain. Both parts are lower-cased.</summary>
        public AssetLocation(string domainAndPath)
        {
            if (domainAndPath == null) return;
            int colon = domainAndPath.IndexOf(':');
            if (colon > 0)
            {
                Domain = domainAndPath.Substring(0, colon);
                Path = LowerPath(domainAndPath.Substring(colon + 1));
            }
            else
            {
                Path = LowerPath(colon == 0 ? domainAndPath.Substring(1) : domainAndPath);
            }
        }

        public AssetLocation(string domain, string path)
        {
            Domain = domain;
            Path = LowerPath(path);
        }

        // A path starting with '@' is a regular expression for WildcardUtil and keeps its case.
        private static string LowerPath(string path) => path == null || path.StartsWith('@') ? path : path.ToLowerInvariant();

        /// <summary>Like the constructor, but a code without a "domain:" prefix gets <paramref name="defaultDomain"/>.</summary>
        public static AssetLocation Create(string domainAndPath, string defaultDomain = GlobalConstants.DefaultDomain)
        {
            if (domainAndPath != null && domainAndPath.IndexOf(':') > 0) return new AssetLocation(domainAndPath);
            return new AssetLocation(defaultDomain, domainAndPath);
        }

        /// <summary>True when the path holds a '*' wildcard or is an "@regex".</summary>
        public bool IsWildCard => Path != null && (Path.Contains('*') || Path.StartsWith('@'));

        /// <summary>Appends to the path of this location and returns it.</summary>
        public AssetLocation WithPathAppendix(string appendix)
        {
            Path += appendix;
            return this;
        }

        /// <summary>A new location in the same domain with another path.</summary>
        public AssetLocation CopyWithPath(string path) => new AssetLocation { domain = domain, Path = path };

        public AssetLocation Clone() => new AssetLocation { domain = domain, Path = Path };

        /// <summary>The path alone for the "game" domain, otherwise "domain:path".</summary>
        public string ToShortString() => Domain == GlobalConstants.DefaultDomain ? Path : ToString();

        public override string ToString() => Domain + ":" + Path;

        public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;

        public override bool Equals(object obj) => obj is AssetLocation other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Domain, Path);

        public static bool operator ==(AssetLocation left, AssetLocation right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(AssetLocation left, AssetLocation right) => !(left == right);

        // Lets Newtonsoft (and anything else using type converters) read and write the "domain:path" string form.
        private sealed class StringConverter : TypeConverter
        {
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string);
            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) => value is string text ? new AssetLocation(text) : base.ConvertFrom(context, culture, value);

            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
                => destinationType == typeof(string) && value is AssetLocation location ? location.ToString() : base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// Reads an <see cref="AssetLocation"/> from a JSON string. A string without a "domain:" prefix gets the
    /// domain this parser was made with (the domain of the asset being read); writes "domain:path".
    /// </summary>
    public class AssetLocationJsonParser : JsonConverter
    {
        private readonly string domain;

        public AssetLocationJsonParser() : this(GlobalConstants.DefaultDomain) { }

        public AssetLocationJsonParser(string domain)
        {
            this.domain = domain ?? GlobalConstants.DefaultDomain;
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(AssetLocation);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            return token.Type switch
            {
                JTokenType.Null or JTokenType.Undefined => null,
                JTokenType.String => AssetLocation.Create((string)token, domain),
                _ => throw new JsonSerializationException("An asset location must be a string, not " + token.Type + " at " + token.Path)
            };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull();
            else writer.WriteValue(value.ToString());
        }
    }
}
