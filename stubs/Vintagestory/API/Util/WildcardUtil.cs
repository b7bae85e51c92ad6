// Stand-in for the Vintage Story API (Vintagestory.API.Util): code matching with wildcards, written from the mod's callers.
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    /// <summary>
    /// Matches codes against patterns: '*' stands for any run of characters, a pattern starting with '@' is a
    /// regular expression for the whole code, anything else must be equal.
    /// </summary>
    public static class WildcardUtil
    {
        /// <summary>Domains must be equal (a "*" domain matches any); the paths are matched as in <see cref="Match(string, string)"/>.</summary>
        public static bool Match(AssetLocation search, AssetLocation inCode)
        {
            if (search == null || inCode == null) return false;
            if (search.Domain != "*" && search.Domain != inCode.Domain) return false;
            return Match(search.Path, inCode.Path);
        }

        public static bool Match(string search, string inCode)
        {
            if (search == null || inCode == null) return false;
            if (search.StartsWith('@')) return Regex.IsMatch(inCode, "^(?:" + search.Substring(1) + ")$", RegexOptions.CultureInvariant);
            if (!search.Contains('*')) return search == inCode;
            string pattern = "^" + string.Join(".*", search.Split('*').Select(Regex.Escape)) + "$";
            return Regex.IsMatch(inCode, pattern, RegexOptions.CultureInvariant | RegexOptions.Singleline);
        }
    }
}
