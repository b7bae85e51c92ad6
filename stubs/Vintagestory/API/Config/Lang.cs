// Stand-in for the Vintage Story API (Vintagestory.API.Config): translations, written from the mod's callers.
using System.Globalization;
using System.Text.RegularExpressions;
using Vintagestory.API.Util;

namespace Vintagestory.API.Config
{
    /// <summary>
    /// The translation table. Keys are "domain:key"; a key without a domain is looked up in "game" first, then
    /// in any domain. A key with no translation stands for itself. The host fills the table with <see cref="Load"/>.
    /// </summary>
    public static class Lang
    {
        private static readonly Regex DomainPattern = new Regex("^[a-z0-9_.\\-]+$", RegexOptions.CultureInvariant);
        private static readonly Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> byBareKey = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly List<(string Domain, string Pattern, string Value)> wildcardEntries = new List<(string, string, string)>();

        /// <summary>Adds the entries of one language file; keys without their own "domain:" prefix go to <paramref name="domain"/>.</summary>
        public static void Load(IDictionary<string, string> newEntries, string domain)
        {
            domain = (domain ?? GlobalConstants.DefaultDomain).ToLowerInvariant();
            foreach (KeyValuePair<string, string> entry in newEntries)
            {
                Split(entry.Key, out string keyDomain, out string key);
                keyDomain ??= domain;
                entries[keyDomain + ":" + key] = entry.Value;
                byBareKey.TryAdd(key, entry.Value);
                if (key.Contains('*')) wildcardEntries.Add((keyDomain, key, entry.Value));
            }
        }

        /// <summary>The translation of <paramref name="key"/> (or the key itself) with <c>string.Format</c> applied to <paramref name="args"/>.</summary>
        public static string Get(string key, params object[] args)
        {
            if (key == null) return "";
            return Format(Lookup(key) ?? key, args);
        }

        /// <summary>Like <see cref="Get"/>, but also accepts translations whose keys hold '*' wildcards.</summary>
        public static string GetMatching(string key, params object[] args)
        {
            if (key == null) return "";
            return Format(Lookup(key) ?? LookupWildcard(key) ?? key, args);
        }

        public static bool HasTranslation(string key, bool findWildcarded = true)
        {
            if (key == null) return false;
            return Lookup(key) != null || (findWildcarded && LookupWildcard(key) != null);
        }

        // "domain:key" when the text before the first ':' looks like a mod id, so that "Temperature: {0}" stays a bare key.
        private static void Split(string fullKey, out string domain, out string key)
        {
            int colon = fullKey.IndexOf(':');
            if (colon > 0 && DomainPattern.IsMatch(fullKey.Substring(0, colon)))
            {
                domain = fullKey.Substring(0, colon);
                key = fullKey.Substring(colon + 1);
            }
            else
            {
                domain = null;
                key = fullKey;
            }
        }

        private static string Lookup(string fullKey)
        {
            Split(fullKey, out string domain, out string key);
            if (domain != null) return entries.TryGetValue(domain + ":" + key, out string value) ? value : null;
            if (entries.TryGetValue(GlobalConstants.DefaultDomain + ":" + key, out string gameValue)) return gameValue;
            return byBareKey.TryGetValue(key, out string anyValue) ? anyValue : null;
        }

        private static string LookupWildcard(string fullKey)
        {
            Split(fullKey, out string domain, out string key);
            string wanted = domain ?? GlobalConstants.DefaultDomain;
            foreach (var entry in wildcardEntries)
            {
                if (entry.Domain == wanted && WildcardUtil.Match(entry.Pattern, key)) return entry.Value;
            }
            if (domain != null) return null;
            foreach (var entry in wildcardEntries)
            {
                if (WildcardUtil.Match(entry.Pattern, key)) return entry.Value;
            }
            return null;
        }

        private static string Format(string text, object[] args)
        {
            if (args == null || args.Length == 0) return text;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }
    }
}
